using System.Data;
using Dapper;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Emails;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class EmailMessageSnoozeRepository
{
    private const string SelectSnooze = "SELECT [MessageId],[OriginalFolderId],[SnoozeUntilUtc],[Timestamp] FROM [dbo].[EmailMessageSnoozes] with(nolock)";

    /// <summary>
    /// True when the message is snoozed.
    /// </summary>
    public bool ExistsSnooze(long messageId)
    {
        const string command = "SELECT CASE WHEN EXISTS (SELECT 1 FROM [dbo].[EmailMessageSnoozes] with(nolock) WHERE [MessageId] = @messageId) THEN 1 ELSE 0 END";

        using var db = GetConnection();
        return db.ExecuteScalar<bool>(command, new { messageId }, commandType: CommandType.Text);
    }

    /// <summary>
    /// The snooze of the message, or null.
    /// </summary>
    public EmailMessageSnooze? GetSnooze(long messageId)
    {
        using var db = GetConnection();
        return db.QueryFirstOrDefault<EmailMessageSnooze>(SelectSnooze + " WHERE [MessageId] = @messageId", new { messageId }, commandType: CommandType.Text);
    }

    /// <summary>
    /// Snoozes of the messages; empty for no ids.
    /// </summary>
    public List<EmailMessageSnooze> GetSnoozes(List<long> messageIds)
    {
        if (!messageIds.FastAny())
            return [];

        using var db = GetConnection();
        return [.. db.Query<EmailMessageSnooze>(SelectSnooze + " WHERE [MessageId] IN (SELECT [Id] FROM @messageIds)",
            new { messageIds = messageIds.ToLongIds(x => x) }, commandType: CommandType.Text)];
    }

    /// <summary>
    /// Up to <paramref name="limit"/> snoozes due by <paramref name="nowUtc"/> that come after
    /// (<paramref name="lastTime"/>, <paramref name="lastId"/>) in (SnoozeUntilUtc, MessageId) order.
    /// </summary>
    public List<EmailMessageSnooze> GetExpired(DateTime nowUtc, DateTime lastTime, long lastId, int limit)
    {
        const string command = @"SELECT TOP (@limit) [MessageId],[OriginalFolderId],[SnoozeUntilUtc],[Timestamp] FROM [dbo].[EmailMessageSnoozes] with(nolock)
                                 WHERE [SnoozeUntilUtc] <= @nowUtc AND ([SnoozeUntilUtc] > @lastTime OR ([SnoozeUntilUtc] = @lastTime AND [MessageId] > @lastId))
                                 ORDER BY [SnoozeUntilUtc], [MessageId]";

        using var db = GetConnection();
        return [.. db.Query<EmailMessageSnooze>(command, new { nowUtc, lastTime, lastId, limit }, commandType: CommandType.Text)];
    }

    /// <summary>
    /// Snoozes the messages until <paramref name="snoozeUntilUtc"/>; a message already snoozed gets
    /// the new time only.
    /// </summary>
    public void UpsertSnooze(List<long> messageIds, long originalFolderId, DateTime snoozeUntilUtc)
    {
        const string command = @"MERGE [dbo].[EmailMessageSnoozes] AS target
                                 USING (SELECT [Id] AS [MessageId] FROM @messageIds) AS source ON target.[MessageId] = source.[MessageId]
                                 WHEN MATCHED THEN UPDATE SET [SnoozeUntilUtc] = @snoozeUntilUtc
                                 WHEN NOT MATCHED THEN INSERT ([MessageId],[OriginalFolderId],[SnoozeUntilUtc]) VALUES (source.[MessageId], @originalFolderId, @snoozeUntilUtc);";

        using var db = GetConnection();
        db.Execute(command, new { messageIds = (messageIds ?? []).ToLongIds(x => x), originalFolderId, snoozeUntilUtc }, commandType: CommandType.Text);
    }

    /// <summary>
    /// Removes the snooze of the message.
    /// </summary>
    public void DeleteSnooze(long messageId)
    {
        using var db = GetConnection();
        db.Execute("DELETE FROM [dbo].[EmailMessageSnoozes] WHERE [MessageId] = @messageId", new { messageId }, commandType: CommandType.Text);
    }
}
