/*
 * Stores guests' proposals of another time for an event in [dbo].[EventCounters], where the pair
 * of EventId and GuestContactId identifies a proposal. Reads share BaseSelect and map rows
 * straight onto EventCounter, while writes send SourceType and Status as their integer values.
 * Upsert keeps one row per pair by merging on it, and UpdateStatus and DeclineAllExcept change
 * statuses afterwards. DeleteByEvent removes all of an event's proposals. Each method opens and
 * disposes its own connection.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Events;

namespace Storage.Server.Dal.Impl.Events
{
    public partial class EventCounterProposalRepository
    {
        /// <summary>
        /// Ends with a space so a WHERE clause can be appended directly. NOLOCK lets these reads
        /// return uncommitted rows.
        /// </summary>
        private const string BaseSelect = @"SELECT [Id],[EventId],[GuestContactId],[MessageId],[EventEmailInviteId],[SourceType],[Status],[ProposedStartDate],[ProposedEndDate],[Comment],[Timestamp] FROM [dbo].[EventCounters] with(nolock) ";

        /// <summary>
        /// True when the guest has proposed another time for the event.
        /// </summary>
        public bool Exists(long eventId, long contactId, ISessionContext sessionContext)
        {
            // The CASE always yields exactly one row of 1 or 0, which ExecuteScalar reads as the
            // bool.
            const string sql = "SELECT CASE WHEN EXISTS (SELECT 1 FROM [dbo].[EventCounters] with(nolock) WHERE [EventId]=@eventId AND [GuestContactId]=@contactId) THEN 1 ELSE 0 END";
            using var con = GetConnection();
            return con.ExecuteScalar<bool>(sql, new { eventId, contactId });
        }

        /// <summary>
        /// The guest's proposal for the event, or null.
        /// </summary>
        public EventCounter Get(long eventId, long contactId, ISessionContext sessionContext)
        {
            using var con = GetConnection();
            // If several rows share the pair, the first one the server returns is taken; if none
            // match, the result is null.
            return con.QueryFirstOrDefault<EventCounter>(BaseSelect + "WHERE [EventId]=@eventId AND [GuestContactId]=@contactId", new { eventId, contactId });
        }

        /// <summary>
        /// Every proposal for the event.
        /// </summary>
        public List<EventCounter> GetByEvent(long eventId, ISessionContext sessionContext)
        {
            using var con = GetConnection();
            return con.Query<EventCounter>(BaseSelect + "WHERE [EventId]=@eventId", new { eventId }).ToList();
        }

        /// <summary>
        /// The proposal that came with the message, or null.
        /// </summary>
        public EventCounter GetByMessage(long messageId, ISessionContext sessionContext)
        {
            using var con = GetConnection();
            // Matched on MessageId alone, and the first matching row is returned.
            return con.QueryFirstOrDefault<EventCounter>(BaseSelect + "WHERE [MessageId]=@messageId", new { messageId });
        }

        /// <summary>
        /// Adds the guest's proposal for the event, or replaces the one stored.
        /// </summary>
        public void Upsert(EventCounter item, ISessionContext sessionContext)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));

            // The source row carries only the key pair. A match updates every other column from
            // item, and a miss inserts a row. Neither branch writes Id or Timestamp. Example: a
            // second proposal by guest 5 for event 9 overwrites the first one's dates, comment and
            // status instead of adding a row.
            const string sql = @"MERGE [dbo].[EventCounters] AS target
                                USING (SELECT @EventId AS [EventId], @GuestContactId AS [GuestContactId]) AS source
                                ON target.[EventId] = source.[EventId] AND target.[GuestContactId] = source.[GuestContactId]
                                WHEN MATCHED THEN UPDATE SET [MessageId]=@MessageId,[EventEmailInviteId]=@EventEmailInviteId,[SourceType]=@SourceType,[Status]=@Status,[ProposedStartDate]=@ProposedStartDate,[ProposedEndDate]=@ProposedEndDate,[Comment]=@Comment
                                WHEN NOT MATCHED THEN INSERT ([EventId],[GuestContactId],[MessageId],[EventEmailInviteId],[SourceType],[Status],[ProposedStartDate],[ProposedEndDate],[Comment])
                                    VALUES (@EventId,@GuestContactId,@MessageId,@EventEmailInviteId,@SourceType,@Status,@ProposedStartDate,@ProposedEndDate,@Comment);";

            using var con = GetConnection();
            // The enums are cast to int so the columns receive their numeric values.
            con.Execute(sql, new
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
            });
        }

        /// <summary>
        /// Sets the status of the guest's proposal.
        /// </summary>
        public void UpdateStatus(long eventId, long contactId, EventCounterStatus status, ISessionContext sessionContext)
        {
            using var con = GetConnection();
            // If no row matches, nothing changes.
            con.Execute("UPDATE [dbo].[EventCounters] SET [Status]=@status WHERE [EventId]=@eventId AND [GuestContactId]=@contactId", new { eventId, contactId, status = (int)status });
        }

        /// <summary>
        /// Declines every proposal for the event but the accepted guest's.
        /// </summary>
        public void DeclineAllExcept(long eventId, long acceptedContactId, ISessionContext sessionContext)
        {
            using var con = GetConnection();
            // Example: for event 9 with guests 4, 5 and 6 and accepted guest 5, the rows of 4 and
            // 6 become Declined, and row 5 keeps whatever status it had.
            con.Execute("UPDATE [dbo].[EventCounters] SET [Status]=@status WHERE [EventId]=@eventId AND [GuestContactId]<>@contactId",
                new { eventId, contactId = acceptedContactId, status = (int)EventCounterStatus.Declined });
        }

        /// <summary>
        /// Deletes every proposal for the event.
        /// </summary>
        public void DeleteByEvent(long eventId, ISessionContext sessionContext)
        {
            using var con = GetConnection();
            // Removes only the proposal rows; nothing else about the event is changed here.
            con.Execute("DELETE FROM [dbo].[EventCounters] WHERE [EventId]=@eventId", new { eventId });
        }
    }
}
