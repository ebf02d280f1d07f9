/*
 * Stores and reads event attendance rows in the "EventAttending" table, and hands out PostgreSQL
 * advisory locks keyed by an event and a contact. LockResponse takes the lock on a connection it
 * opens and returns a ResponseLock that owns that connection until it is disposed. Save looks for
 * an existing row by event, contact and dates before it chooses between insert and update. Reads
 * and deletes each open and dispose their own connection, and use the session context where the
 * method accepts one.
 */
using Dapper;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;

namespace Storage.Dal.Postgre.Impl.Events;

public sealed class EventAttendingRepository : RepositoryBase, IEventAttendingRepository
{
    public EventAttendingRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    { }

    /// <summary>
    /// Inside an active transaction of a PgConnectionWrapper, the transaction-scoped lock is used,
    /// and PostgreSQL releases it when the transaction ends. Otherwise a session lock is taken, and
    /// it stays held until ResponseLock.Dispose calls pg_advisory_unlock. Both forms block until
    /// the lock is obtained.
    /// </summary>
    public IDisposable LockResponse(long eventId, long contactId, ISessionContext? sessionContext)
    {
        var con = GetConnection(sessionContext);
        var transactional = con is PgConnectionWrapper wrapper && wrapper.HasActiveTransaction;
        // Each 64-bit id is folded to 32 bits by XOR of its high and low halves, and the event key
        // is also XORed with a constant. For contactId 0x1_00000002, 0x1_00000002 ^ 0x1 =
        // 0x1_00000003, which truncates to 3.
        var eventKey = unchecked((int)(eventId ^ (eventId >> 32) ^ 0x4B4C4E41L));
        var contactKey = unchecked((int)(contactId ^ (contactId >> 32)));

        try
        {
            var sql = transactional
                ? "SELECT pg_advisory_xact_lock(:eventKey, :contactKey)"
                : "SELECT pg_advisory_lock(:eventKey, :contactKey)";

            con.Execute(sql, new { eventKey, contactKey });
            return new ResponseLock(con, eventKey, contactKey, transactional);
        }
        catch
        {
            con.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Releases the lock and the connection together, so the connection must stay open and unshared
    /// until Dispose.
    /// </summary>
    private sealed class ResponseLock : IDisposable
    {
        private readonly System.Data.IDbConnection _connection;
        private readonly int _eventKey;
        private readonly int _contactKey;
        private readonly bool _transactional;

        public ResponseLock(System.Data.IDbConnection connection, int eventKey, int contactKey, bool transactional)
        {
            _connection = connection;
            _eventKey = eventKey;
            _contactKey = contactKey;
            _transactional = transactional;
        }

        public void Dispose()
        {
            // The finally block disposes the connection even when the unlock statement throws.
            try
            {
                if (!_transactional)
                {
                    _connection.Execute("SELECT pg_advisory_unlock(:eventKey, :contactKey)",
                        new { eventKey = _eventKey, contactKey = _contactKey });
                }
            }
            finally
            {
                _connection.Dispose();
            }
        }
    }

    public EventAttending Save(EventAttending item, ISessionContext sessionContext = null)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        var param = new
        {
            item.Id,
            item.StartDate,
            item.EndDate,
            item.ContactId,
            item.EventId,
            Type = (int)item.Type,
            item.Description
        };

        using var con = GetConnection(sessionContext);

        // QueryFirstOrDefault<long> yields 0 when no row matches, which leaves the insert path
        // below.
        if (item.Id == 0)
        {
            //First check the id. Sometimes the state of entity was "new" but the record exists, this check prevents exceptions
            var query = @"select ""Id"" from public.""EventAttending"" where ""EventId""=:EventId AND ""ContactId""=:ContactId  AND ""StartDate""=:StartDate  AND ""EndDate""=:EndDate";
            item.Id = con.QueryFirstOrDefault<long>(query, param);
        }
        if (item.Id == 0)
        {
            const string query = @"INSERT INTO public.""EventAttending"" (""ContactId"",""StartDate"",""EndDate"",""EventId"",""Type"",""Description"") values(:ContactId,:StartDate,:EndDate,:EventId,:Type,:Description) RETURNING ""Id""";
            item.Id = con.ExecuteScalar<long>(query, param);
        }
        else
        {
            // Only Type, the dates and Description are updated; ContactId and EventId of an
            // existing row stay as stored.
            const string query = @"UPDATE public.""EventAttending"" set ""Type"" = :Type, ""StartDate"" = :StartDate, ""EndDate"" = :EndDate, ""Description"" = :Description where ""Id""=:Id";
            // param was built before the Id lookup above, so the found Id is passed here.
            con.Execute(query, new { item.Id, param.Type, param.StartDate, param.EndDate, param.Description });
        }
        return item;
    }

    public List<EventAttending> GetByEvents(List<long> ids, long? contactId, ISessionContext sessionContext = null)
    {
        // Returns an empty list when FastAny reports no ids, so no empty IN list is built.
        if (!ids.FastAny()) return new List<EventAttending>(0);
        var wheres = new List<string>(2);
        if (ids.FastAny())
            wheres.Add(@$"""EventId"" IN ({string.Join(",", ids)})");
        if (contactId.HasValue)
            wheres.Add($@"""ContactId""={contactId}");
        string query = @"SELECT ""Id"",""EventId"",""StartDate"",""EndDate"",""ContactId"",""Type"",""Timestamp"",""Description""  FROM public.""EventAttending""  " + SqlHelper.GetWhere(wheres) + " ";
        using var con = GetConnection(sessionContext);
        return con.Query<EventAttending>(query).ToList();
    }

    public void DeleteByEvent(long eventId)
    {
        const string query =
                @"DELETE FROM public.""EventAttending""  where ""EventId"" =:eventId";
        using var con = GetConnection();
        con.Execute(query, new { eventId });
    }

    /// <summary>
    /// Both Id and ContactId must match, so a row that belongs to another contact is left
    /// untouched.
    /// </summary>
    public void Delete(long id, long contactId, ISessionContext sessionContext = null)
    {
        const string query =
              @"DELETE FROM public.""EventAttending""  where ""Id"" =:id AND ""ContactId""=:contactId";
        using var con = GetConnection(sessionContext);
        con.Execute(query, new { id, contactId });
    }

    public void DeleteByEventAndUser(long eventId, long contactId)
    {
        const string query =
              @"DELETE FROM public.""EventAttending"" where ""EventId"" =:eventId AND ""ContactId""=:contactId";
        using var con = GetConnection();
        con.Execute(query, new { eventId, contactId });
    }
}
