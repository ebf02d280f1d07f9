/*
 * Stores and reads guest counter-proposals for events in the EventCounters table, one row per
 * event and guest. Every method opens its own connection from the session context, runs one Dapper
 * statement and disposes the connection when it returns. The readers share one column list. The
 * writers either upsert a whole proposal, change the status of one guest's row, decline the rest
 * of an event's rows, or delete every row of an event. Enum fields are written as their integer
 * values.
 */
using Dapper;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;

namespace Storage.Dal.Postgre.Impl.Events;

public sealed class EventCounterProposalRepository : RepositoryBase, IEventCounterProposalRepository
{
    public EventCounterProposalRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

    /// <summary>
    /// Shared column list; each query appends its WHERE clause straight after the trailing space.
    /// </summary>
    private const string BaseSelect = @"SELECT ""Id"",""EventId"",""GuestContactId"",""MessageId"",""EventEmailInviteId"",""SourceType"",""Status"",""ProposedStartDate"",""ProposedEndDate"",""Comment"",""Timestamp"" FROM public.""EventCounters"" ";

    public bool Exists(long eventId, long contactId, ISessionContext sessionContext)
    {
        // EXISTS answers true or false without loading the row, so a guest with no proposal gives
        // false rather than an error.
        const string sql = @"SELECT EXISTS (SELECT 1 FROM public.""EventCounters"" WHERE ""EventId""=:eventId AND ""GuestContactId""=:contactId);";
        using var con = GetConnection(sessionContext);
        return con.ExecuteScalar<bool>(sql, new { eventId, contactId });
    }

    public EventCounter Get(long eventId, long contactId, ISessionContext sessionContext)
    {
        // Returns null when the guest has no proposal for the event.
        const string sql = BaseSelect + @"WHERE ""EventId""=:eventId AND ""GuestContactId""=:contactId LIMIT 1";
        using var con = GetConnection(sessionContext);
        return con.QueryFirstOrDefault<EventCounter>(sql, new { eventId, contactId });
    }

    public List<EventCounter> GetByEvent(long eventId, ISessionContext sessionContext)
    {
        const string sql = BaseSelect + @"WHERE ""EventId""=:eventId";
        using var con = GetConnection(sessionContext);
        // Gives an empty list when the event has no proposals; with no ORDER BY, the rows come
        // back in no fixed order.
        return con.Query<EventCounter>(sql, new { eventId }).ToList();
    }

    public EventCounter GetByMessage(long messageId, ISessionContext sessionContext)
    {
        // Returns null when no proposal carries this message id; with several matches and no ORDER
        // BY, which one is returned is not fixed.
        const string sql = BaseSelect + @"WHERE ""MessageId""=:messageId LIMIT 1";
        using var con = GetConnection(sessionContext);
        return con.QueryFirstOrDefault<EventCounter>(sql, new { messageId });
    }

    /// <summary>
    /// At most one proposal exists per event and guest: a second proposal from the same guest
    /// replaces every field of the first, relying on a unique key on EventId and GuestContactId.
    /// </summary>
    public void Upsert(EventCounter item, ISessionContext sessionContext)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        // Id and Timestamp are left out, so the insert leaves them to the table.
        var param = new
        {
            item.EventId,
            item.GuestContactId,
            item.MessageId,
            item.EventEmailInviteId,
            SourceType = (int)item.SourceType,
            Status = (int)item.Status,
            item.ProposedStartDate,
            item.ProposedEndDate,
            item.Comment
        };

        // The conflict branch leaves EventId and GuestContactId unchanged, as they are the key,
        // and does not touch Timestamp.
        const string sql = @"INSERT INTO public.""EventCounters"" (""EventId"",""GuestContactId"",""MessageId"",""EventEmailInviteId"",""SourceType"",""Status"",""ProposedStartDate"",""ProposedEndDate"",""Comment"") VALUES(:EventId,:GuestContactId,:MessageId,:EventEmailInviteId,:SourceType,:Status,:ProposedStartDate,:ProposedEndDate,:Comment) ON CONFLICT (""EventId"",""GuestContactId"") DO UPDATE SET ""MessageId"" = EXCLUDED.""MessageId"", ""EventEmailInviteId"" = EXCLUDED.""EventEmailInviteId"", ""SourceType"" = EXCLUDED.""SourceType"", ""Status"" = EXCLUDED.""Status"", ""ProposedStartDate"" = EXCLUDED.""ProposedStartDate"", ""ProposedEndDate"" = EXCLUDED.""ProposedEndDate"", ""Comment"" = EXCLUDED.""Comment""";
        using var con = GetConnection(sessionContext);
        con.Execute(sql, param);
    }

    public void UpdateStatus(long eventId, long contactId, EventCounterStatus status, ISessionContext sessionContext)
    {
        const string sql = @"UPDATE public.""EventCounters"" SET ""Status""=:status WHERE ""EventId""=:eventId AND ""GuestContactId""=:contactId";
        using var con = GetConnection(sessionContext);
        // If the guest has no proposal for the event, no row matches and nothing changes; no error
        // is raised.
        con.Execute(sql, new { eventId, contactId, status = (int)status });
    }

    /// <summary>
    /// Marks every other guest's proposal for the event as declined; the accepted guest's status is
    /// left as it was.
    /// </summary>
    public void DeclineAllExcept(long eventId, long acceptedContactId, ISessionContext sessionContext)
    {
        // If the accepted contact has no row for the event, every proposal for the event becomes
        // Declined.
        const string sql = @"UPDATE public.""EventCounters"" SET ""Status""=:status WHERE ""EventId""=:eventId AND ""GuestContactId""<>:contactId";
        using var con = GetConnection(sessionContext);
        con.Execute(sql, new { eventId, contactId = acceptedContactId, status = (int)EventCounterStatus.Declined });
    }

    public void DeleteByEvent(long eventId, ISessionContext sessionContext)
    {
        // Removes every proposal for the event, whatever its status.
        const string sql = "DELETE FROM public.\"EventCounters\" WHERE \"EventId\"=:eventId\t";
        using var con = GetConnection(sessionContext);
        con.Execute(sql, new { eventId });
    }
}
