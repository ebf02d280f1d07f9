/*
 * Persists exceptions to recurring events: each row links a detail record (DetailId) to the
 * recurring event it came from (FromRecurringId), with its own dates and status. Reads look rows
 * up by lists of either id, Save inserts or updates by Id, and Delete clears all exceptions of one
 * recurring event. LastModificationDate is always set from the database clock on write, never
 * taken from the object.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Dal.Impl.Events
{
    public sealed partial class EventExceptionRepository : RepositoryBase, IEventExceptionRepository
    {
        public EventExceptionRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }

        public List<EventException> GetByDetailIds(List<long> ids, ISessionContext session = null)
        {
            // A null or empty list returns an empty list without a query; otherwise the ids are
            // inlined, so [4, 7] gives IN (4,7).
            if (!ids.FastAny())
                return new List<EventException>(0);

            string query = @"SELECT  [Id]
      ,[OwnerId]
      ,[StartDate]
      ,[EndDate]
      ,[DetailId]
      ,[FromRecurringId] 
      ,[Status]
      ,[LastModificationDate] 
  FROM [dbo].[EventExceptions] 
 where [DetailId] IN (" + string.Join(",", ids) + ")";
            using (var connection = GetConnection())
            {
                return connection.Query<EventException>(query, commandType: System.Data.CommandType.Text, buffered: true).ToList();
            }
        }

        public EventException Save(EventException data, ISessionContext session = null)
        {
            ArgumentNullException.ThrowIfNull(data, nameof(data));

            // The new identity comes back from select @@identity and becomes data.Id.
            string insert = @"INSERT INTO [dbo].[EventExceptions]
           ([OwnerId]
           ,[StartDate]
           ,[EndDate]
           ,[DetailId]
           ,[FromRecurringId] 
           ,[Status]
           ,[LastModificationDate])
     VALUES
           (@OwnerId 
           ,@StartDate 
           ,@EndDate
           ,@DetailId
           ,@FromRecurringId
           ,@Status
           ,getutcdate());select @@identity;";

            // Both statements stamp LastModificationDate with getutcdate, and the returned object
            // does not receive that value.
            const string update = @"UPDATE  [dbo].[EventExceptions]
   SET [OwnerId] = @OwnerId 
      ,[DetailId] = @DetailId
	  ,[FromRecurringId]=@FromRecurringId
      ,[StartDate] = @StartDate
      ,[EndDate] = @EndDate
      ,[Status] = @Status
	  ,[LastModificationDate] = getutcdate()
 WHERE [Id]=@Id";
            // Status is sent as its int value; Id is used only by the update's WHERE.
            var prm    = new
            {
                data.Id, StartDate = data.StartDate, data.EndDate, FromRecurringId = data.FromRecurringId,
                DetailId = data.DetailId,
                Status       = (int)data.Status,
                OwnerId      = data.OwnerId
            };

            using (var connection = GetConnection())
            {
                if (data.Id == 0L)
                    data.Id = connection.ExecuteScalar<long>(insert, prm, commandType: System.Data.CommandType.Text);
                else
                    connection.Execute(update, prm, commandType: System.Data.CommandType.Text);
            }
                
            return data;
        }

        public List<EventException> GetByRecurringIds(List<long> ids, ISessionContext session = null)
        {
            // Same empty-list shortcut and inlined id list as GetByDetailIds, but matched on
            // FromRecurringId.
            if (!ids.FastAny())
                return new List<EventException>(0);

            string query = @"SELECT  [Id]
      ,[OwnerId]
      ,[StartDate]
      ,[EndDate]
      ,[DetailId]
      ,[FromRecurringId] 
      ,[Status]
      ,[LastModificationDate] 
  FROM [dbo].[EventExceptions] 
 where [FromRecurringId] IN (" + string.Join(",", ids) + ")";
            using (var connection = GetConnection())
            {
                return connection.Query<EventException>(query, commandType: System.Data.CommandType.Text, buffered: true).ToList();
            }
        }

        /// <summary>
        /// The argument is a recurring event id, not an exception Id, so one call removes every
        /// exception created from that recurring event.
        /// </summary>
        public void Delete(long recurringId, ISessionContext session = null)
        {
            const string query = @"DELETE FROM [dbo].[EventExceptions] 
 where [FromRecurringId] =@recurringId";

            using (var connection = GetConnection())
            {
                connection.Execute(query, new { recurringId }, commandType: System.Data.CommandType.Text);
            }
        }
    }
}
