using System;
using System.Data;
using Dapper;
using Storage.Server.Dal.Events;

namespace Storage.Server.Dal.Impl.Events
{
    public sealed partial class EventAttendingRepository
    {
        /// <summary>
        /// Takes an exclusive application lock on the response of the contact to the event and
        /// holds it on its own connection until the returned handle is disposed.
        /// </summary>
        public IDisposable LockResponse(long eventId, long contactId, ISessionContext sessionContext)
        {
            var resource = $"EventAttending_{eventId}_{contactId}";
            var connection = GetConnection();
            try
            {
                connection.Open();

                var parameters = new DynamicParameters();
                parameters.Add("@Resource", resource);
                parameters.Add("@LockMode", "Exclusive");
                parameters.Add("@LockOwner", "Session");
                parameters.Add("@LockTimeout", -1);
                parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.ReturnValue);
                connection.Execute("sp_getapplock", parameters, commandType: CommandType.StoredProcedure);

                // 0 and 1 mean granted; a negative result means the lock was not taken.
                if (parameters.Get<int>("@Result") < 0)
                {
                    throw new InvalidOperationException($"Lock {resource} was not granted.");
                }

                return new ResponseLock(connection, resource);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Deletes every response of the contact to the event.
        /// </summary>
        public void DeleteByEventAndUser(long eventId, long contactId)
        {
            const string query = @"DELETE FROM [dbo].[EventAttending] WHERE [EventId]=@eventId AND [ContactId]=@contactId";
            using var con = GetConnection();
            con.Execute(query, new { eventId, contactId });
        }

        /// <summary>
        /// Releases the application lock on the connection that took it, then closes it.
        /// </summary>
        private sealed class ResponseLock : IDisposable
        {
            private readonly IDbConnection _connection;
            private readonly string _resource;

            public ResponseLock(IDbConnection connection, string resource)
            {
                _connection = connection;
                _resource = resource;
            }

            public void Dispose()
            {
                try
                {
                    _connection.Execute("sp_releaseapplock", new { Resource = _resource, LockOwner = "Session" }, commandType: CommandType.StoredProcedure);
                }
                finally
                {
                    _connection.Dispose();
                }
            }
        }
    }
}
