using Dapper;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Events;

namespace Storage.Server.Dal.Impl.Events
{
    public partial class EventEmailInviteRepository
    {
        /// <summary>
        /// The invitation that came with the message, or null.
        /// </summary>
        public EventEmailInvite GetInviteByMessage(long messageId, ISessionContext sessionContext)
        {
            using var connection = GetConnection();
            return connection.QueryFirstOrDefault<EventEmailInvite>(
                "SELECT TOP 1 [EventDetailId], [Uid], [Sequence], [Method], [State] AS [Status], [CalDavBody], [RecurrenceDt] FROM [dbo].[EventEmailInvite] with(nolock) WHERE [MessageId] = @messageId",
                new { messageId });
        }

        /// <summary>
        /// An invitation to the event, or null.
        /// </summary>
        public EventEmailInvite GetInviteByEvent(long eventId)
        {
            using var connection = GetConnection();
            return connection.QueryFirstOrDefault<EventEmailInvite>(
                "SELECT TOP 1 [MessageId], [Uid], [Sequence], [Method], [State] AS [Status], [CalDavBody], [RecurrenceDt] FROM [dbo].[EventEmailInvite] with(nolock) WHERE [EventDetailId] = @eventId",
                new { eventId });
        }

        /// <summary>
        /// The owner's invitation with this uid and the highest sequence, or null.
        /// </summary>
        public EventEmailInvite GetLastInvite(long ownerId, string uid)
        {
            using var connection = GetConnection();
            return connection.QueryFirstOrDefault<EventEmailInvite>(
                "SELECT TOP 1 [MessageId], [EventDetailId], [Sequence], [Method], [State] AS [Status], [RecurrenceDt] FROM [dbo].[EventEmailInvite] with(nolock) WHERE [Uid] = @uid AND [OwnerId] = @ownerId ORDER BY [Sequence] DESC",
                new { uid, ownerId });
        }

        /// <summary>
        /// Stores the invitation unless the same one (message, owner, uid, sequence) is stored.
        /// </summary>
        public void Insert(EventEmailInvite item, ISessionContext sessionContext)
        {
            ArgumentNullException.ThrowIfNull(item);

            using var connection = GetConnection();
            connection.Execute(
                @"INSERT INTO [dbo].[EventEmailInvite] ([MessageId], [OwnerId], [AttachmentId], [Uid], [EventDetailId], [Sequence], [Method], [State], [CalDavBody], [RecurrenceDt])
                  SELECT @MessageId, @OwnerId, @AttachmentId, @Uid, @EventDetailId, @Sequence, @Method, @Status, @CalDavBody, @RecurrenceDt
                  WHERE NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[EventEmailInvite] i WHERE i.[MessageId] = @MessageId AND i.[OwnerId] = @OwnerId AND i.[Uid] = @Uid AND i.[Sequence] = @Sequence)",
                new
                {
                    item.MessageId,
                    item.OwnerId,
                    item.AttachmentId,
                    item.Uid,
                    item.EventDetailId,
                    item.Sequence,
                    item.Method,
                    Status = (int)item.Status,
                    item.CalDavBody,
                    item.RecurrenceDt
                });
        }

        /// <summary>
        /// Marks the owner's invitations with this uid and a lower sequence as outdated.
        /// </summary>
        public void MarkAsOutdated(long ownerId, string uid, int beforeSequence)
        {
            using var connection = GetConnection();
            connection.Execute(
                "UPDATE [dbo].[EventEmailInvite] SET [State] = @state WHERE [Uid] = @uid AND [OwnerId] = @ownerId AND [Sequence] < @beforeSequence",
                new { state = (int)Storage.Server.Contracts.Entities.Email.InviteItemStatus.Outdated, uid, ownerId, beforeSequence });
        }

        /// <summary>
        /// Sets the state of the invitation that came with the message.
        /// </summary>
        public void SetState(long messageId, int state, ISessionContext sessionContext)
        {
            using var connection = GetConnection();
            connection.Execute("UPDATE [dbo].[EventEmailInvite] SET [State] = @state WHERE [MessageId] = @messageId", new { state, messageId });
        }

        /// <summary>
        /// The event the owner's invitation message points at: by its event id when set, else the
        /// owner's only event with the invitation's uid and recurrence; the event columns are null
        /// when none is found, and the result is null when the message has no invitation.
        /// </summary>
        public MessageLinkedEventInfo GetMessageLinkedEventInfo(long messageId, long ownerId, ISessionContext sessionContext)
        {
            const string sql = @"WITH invite AS (
                                    SELECT TOP 1 i.*
                                    FROM [dbo].[EventEmailInvite] i with(nolock)
                                    INNER JOIN [dbo].[EmailMessages] m with(nolock) ON m.[Id] = i.[MessageId] AND m.[OwnerId] = i.[OwnerId]
                                    WHERE i.[MessageId] = @messageId AND i.[OwnerId] = @ownerId),
                                resolved AS (
                                    SELECT i.*,
                                    CASE
                                        WHEN i.[EventDetailId] > 0 THEN
                                            (SELECT direct.[Id] FROM [dbo].[EventDetails] direct with(nolock)
                                             WHERE direct.[Id] = i.[EventDetailId] AND direct.[OwnerId] = i.[OwnerId])
                                        WHEN i.[EventDetailId] <= 0 AND i.[Uid] IS NOT NULL AND i.[Uid] <> '' THEN
                                            (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(candidate.[Id]) END
                                             FROM [dbo].[EventDetails] candidate with(nolock)
                                             WHERE candidate.[OwnerId] = i.[OwnerId] AND candidate.[Uid] = i.[Uid]
                                               AND (candidate.[RecurrenceDt] = i.[RecurrenceDt] OR (candidate.[RecurrenceDt] IS NULL AND i.[RecurrenceDt] IS NULL)))
                                        ELSE NULL END AS [ResolvedEventDetailId]
                                    FROM invite i)
                                SELECT i.[MessageId], i.[Uid], d.[Id], d.[Name], d.[Description], d.[StartDate] AS [Date], d.[DurationInSeconds], d.[OrganizerId], d.[Type], d.[OriginalId]
                                FROM resolved i LEFT JOIN [dbo].[EventDetails] d with(nolock) ON d.[Id] = i.[ResolvedEventDetailId]";

            using var connection = GetConnection();
            return connection.QueryFirstOrDefault<MessageLinkedEventInfo>(sql, new { messageId, ownerId });
        }
    }
}
