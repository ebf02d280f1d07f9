/*
 * Reads and writes the revoke records of email messages through Dapper. Requests are keyed by
 * message id and address. Results are keyed by message id and either a mailbox id or, for an
 * outside address, the address with no mailbox id. Every public method first passes its keys
 * through the private normalizers at the end: message ids are trimmed, and addresses are trimmed
 * and lower-cased. A blank key makes the method return an empty list or do nothing, without
 * opening a connection. Each method opens and disposes its own connection, so calls share no state
 * and need no set order.
 */
using Dapper;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Impl.Emails;

public partial class EmailMessageRevokeRepository
{
    /// <summary>
    /// Shared column list for the three result readers, each of which appends its own WHERE clause;
    /// Dapper maps these columns by name onto RevokeEmailMessageResultInfo.
    /// </summary>
    private const string SelectResults = "SELECT [MessageId], [Email], [UserEmailId], [Result], [FailureReason], [Timestamp] FROM [dbo].[RevokeEmailMessageResults] with(nolock)";

    /// <summary>
    /// Shared by both request readers, which append their own WHERE clause.
    /// </summary>
    private const string SelectRequests = "SELECT [MessageId], [Email], [Timestamp] FROM [dbo].[RevokeEmailMessageRequests] with(nolock)";

    /// <summary>
    /// True when the address asked to revoke the message. Message id and address are trimmed, the
    /// address lower-cased; false when either is empty.
    /// </summary>
    public bool IsRevokeRequest(string messageId, string email)
    {
        messageId = NormalizeValue(messageId);
        email = NormalizeEmail(email);
        if (messageId == null || email == null)
        {
            return false;
        }

        // EXISTS makes the query return exactly one row, holding 1 or 0, which ExecuteScalar reads
        // as true or false.
        const string sql = "SELECT CASE WHEN EXISTS (SELECT 1 FROM [dbo].[RevokeEmailMessageRequests] with(nolock) WHERE [MessageId] = @messageId AND [Email] = @email) THEN 1 ELSE 0 END";
        using var cn = GetConnection();
        return cn.ExecuteScalar<bool>(sql, new { messageId, email });
    }

    /// <summary>
    /// Folder and id of every received (not sent) copy of the message in the folders.
    /// </summary>
    public List<(long folderId, long emailMessageId)> GetMessagesForRevoke(string messageId, List<long> folderIds)
    {
        messageId = NormalizeValue(messageId);
        // With no message id or no folders nothing can match, so no query runs.
        if (messageId == null || !folderIds.FastAny())
        {
            return new List<(long, long)>();
        }

        // WasSent = 0 leaves out copies the mailbox sent itself, and the folder ids arrive as a
        // table parameter joined through IN.
        const string sql = "SELECT [FolderId], [Id] FROM [dbo].[EmailMessages] with(nolock) WHERE [MessageId] = @messageId AND [FolderId] IN (SELECT [Id] FROM @folderIds) AND [WasSent] = 0";
        using var cn = GetConnection();
        // Dapper fills the value tuple by column position, so FolderId must stay first and Id
        // second in the SELECT.
        return cn.Query<(long, long)>(sql, new { messageId, folderIds = folderIds.ToLongIds(x => x) }).ToList();
    }

    /// <summary>
    /// Every revoke result of the message.
    /// </summary>
    public List<RevokeEmailMessageResultInfo> GetRevokeResults(string messageId)
    {
        messageId = NormalizeValue(messageId);
        if (messageId == null)
        {
            return new List<RevokeEmailMessageResultInfo>();
        }

        using var cn = GetConnection();
        return cn.Query<RevokeEmailMessageResultInfo>(SelectResults + " WHERE [MessageId] = @messageId", new { messageId }).ToList();
    }

    /// <summary>
    /// Every revoke result of the messages (ids trimmed, repeats dropped).
    /// </summary>
    public List<RevokeEmailMessageResultInfo> GetRevokeResults(List<string> messageIds)
    {
        // The ids come back trimmed, with blanks and repeats removed, so an all-blank list ends
        // here with no query.
        var ids = NormalizeValues(messageIds);
        if (ids.Count == 0)
        {
            return new List<RevokeEmailMessageResultInfo>(0);
        }

        using var cn = GetConnection();
        // Each id becomes a row with an Id column in a [dbo].[ListOfStrings] table-valued
        // parameter, so the SQL text is the same whatever the list length.
        return cn.Query<RevokeEmailMessageResultInfo>(SelectResults + " WHERE [MessageId] IN (SELECT [Id] FROM @messageIds)",
            new { messageIds = ids.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]") }).ToList();
    }

    /// <summary>
    /// The results of the message for the address that are no longer pending.
    /// </summary>
    public List<RevokeEmailMessageResultInfo> GetFinalizedResults(string messageId, string email)
    {
        messageId = NormalizeValue(messageId);
        email = NormalizeEmail(email);
        if (messageId == null || email == null)
        {
            return new List<RevokeEmailMessageResultInfo>();
        }

        using var cn = GetConnection();
        // Pending is compared as its int value, the same form in which SaveRevokeResults writes
        // Result.
        return cn.Query<RevokeEmailMessageResultInfo>(SelectResults + " WHERE [MessageId] = @messageId AND [Email] = @email AND [Result] <> @pendingResult",
            new { messageId, email, pendingResult = (int)RevokeEmailMessageResult.Pending }).ToList();
    }

    /// <summary>
    /// Stores the results: one row per message and mailbox for own mailboxes, one per message and
    /// address for outside addresses; a stored row gets the new result. Items without message id or
    /// address are skipped.
    /// </summary>
    public void SaveRevokeResults(List<RevokeEmailMessageResultInfo> results)
    {
        if (!results.FastAny())
        {
            return;
        }

        // For own mailboxes the key is message id plus UserEmailId. A match also overwrites Email
        // and sets Timestamp to the current UTC time. The insert lists no Timestamp, so the table
        // supplies it.
        const string userSql = @"MERGE [dbo].[RevokeEmailMessageResults] AS target
                                 USING (SELECT @MessageId AS [MessageId], @UserEmailId AS [UserEmailId]) AS source
                                 ON target.[MessageId] = source.[MessageId] AND target.[UserEmailId] = source.[UserEmailId]
                                 WHEN MATCHED THEN UPDATE SET [Email] = @Email, [Result] = @Result, [FailureReason] = @FailureReason, [Timestamp] = GETUTCDATE()
                                 WHEN NOT MATCHED THEN INSERT ([MessageId], [Email], [UserEmailId], [Result], [FailureReason]) VALUES (@MessageId, @Email, @UserEmailId, @Result, @FailureReason);";

        // The match requires a NULL UserEmailId, so an outside-address result never overwrites a
        // mailbox row that carries the same address.
        const string externalSql = @"MERGE [dbo].[RevokeEmailMessageResults] AS target
                                     USING (SELECT @MessageId AS [MessageId], @Email AS [Email]) AS source
                                     ON target.[MessageId] = source.[MessageId] AND target.[Email] = source.[Email] AND target.[UserEmailId] IS NULL
                                     WHEN MATCHED THEN UPDATE SET [Result] = @Result, [FailureReason] = @FailureReason, [Timestamp] = GETUTCDATE()
                                     WHEN NOT MATCHED THEN INSERT ([MessageId], [Email], [UserEmailId], [Result], [FailureReason]) VALUES (@MessageId, @Email, NULL, @Result, @FailureReason);";

        // One connection serves every item, but each item runs as its own MERGE, so items saved
        // before a failing one stay saved.
        using var cn = GetConnection();
        foreach (var item in results)
        {
            if (item == null)
            {
                continue;
            }

            var messageId = NormalizeValue(item.MessageId);
            var email = NormalizeEmail(item.Email);
            if (messageId == null || email == null)
            {
                continue;
            }

            // An item with UserEmailId 42 goes through userSql, and one with null goes through
            // externalSql. Both enums are stored as ints.
            cn.Execute(item.UserEmailId.HasValue ? userSql : externalSql, new
            {
                MessageId = messageId,
                Email = email,
                item.UserEmailId,
                Result = (int)item.Result,
                FailureReason = (int)item.FailureReason
            });
        }
    }

    /// <summary>
    /// Records that the address asked to revoke the message, once.
    /// </summary>
    public void SaveRevokeRequest(string messageId, string email)
    {
        messageId = NormalizeValue(messageId);
        email = NormalizeEmail(email);
        if (messageId == null || email == null)
        {
            return;
        }

        // INSERT…SELECT guarded by NOT EXISTS means repeat calls with the same pair add no second
        // row. Timestamp is again left to the table.
        const string sql = @"INSERT INTO [dbo].[RevokeEmailMessageRequests] ([MessageId], [Email])
                             SELECT @messageId, @email
                             WHERE NOT EXISTS (SELECT 1 FROM [dbo].[RevokeEmailMessageRequests] WHERE [MessageId] = @messageId AND [Email] = @email)";
        using var cn = GetConnection();
        cn.Execute(sql, new { messageId, email });
    }

    /// <summary>
    /// Removes the address's request to revoke the message.
    /// </summary>
    public void DeleteRevokeRequest(string messageId, string email)
    {
        messageId = NormalizeValue(messageId);
        email = NormalizeEmail(email);
        if (messageId == null || email == null)
        {
            return;
        }

        using var cn = GetConnection();
        // Deletes only this exact pair. The normalized address must equal the stored lower-cased
        // form.
        cn.Execute("DELETE FROM [dbo].[RevokeEmailMessageRequests] WHERE [MessageId] = @messageId AND [Email] = @email", new { messageId, email });
    }

    /// <summary>
    /// Removes the result of the message for the outside address.
    /// </summary>
    public void DeleteExternalRevokeResult(string messageId, string email)
    {
        messageId = NormalizeValue(messageId);
        email = NormalizeEmail(email);
        if (messageId == null || email == null)
        {
            return;
        }

        using var cn = GetConnection();
        // Only the outside-address row goes; result rows of mailboxes that have the same address
        // are kept.
        cn.Execute("DELETE FROM [dbo].[RevokeEmailMessageResults] WHERE [MessageId] = @messageId AND [Email] = @email AND [UserEmailId] IS NULL", new { messageId, email });
    }

    /// <summary>
    /// The address's requests to revoke messages.
    /// </summary>
    public List<RevokeEmailMessageRequestInfo> GetRevokeRequests(string email)
    {
        email = NormalizeEmail(email);
        if (email == null)
        {
            return new List<RevokeEmailMessageRequestInfo>();
        }

        using var cn = GetConnection();
        // Returns every message this address asked to revoke, whatever its age.
        return cn.Query<RevokeEmailMessageRequestInfo>(SelectRequests + " WHERE [Email] = @email", new { email }).ToList();
    }

    /// <summary>
    /// Requests made at or before <paramref name="olderThanUtc"/>.
    /// </summary>
    public List<RevokeEmailMessageRequestInfo> GetExpiredRevokeRequests(DateTime olderThanUtc)
    {
        using var cn = GetConnection();
        // The comparison is inclusive: a request stamped exactly at olderThanUtc is returned. The
        // time is used as given, with no blank check, unlike the other readers.
        return cn.Query<RevokeEmailMessageRequestInfo>(SelectRequests + " WHERE [Timestamp] <= @olderThanUtc", new { olderThanUtc }).ToList();
    }

    private static string NormalizeValue(string value)
    {
        // Null, empty and whitespace-only values all become null, which every caller treats as a
        // missing key.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string NormalizeEmail(string email)
    {
        return string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariant();
    }

    private static List<string> NormalizeValues(List<string> values)
    {
        var result = new List<string>();
        if (!values.FastAny())
        {
            return result;
        }

        // Repeats are found ignoring case: for "Abc", " abc", "ABC" only "Abc" is kept. Kept ids
        // stay in their first-seen order and their original case.
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            var normalized = NormalizeValue(value);
            if (normalized != null && unique.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        return result;
    }
}
