/*
 * Stores e-mail messages in SQL Server through Dapper: creating messages and updating drafts,
 * reading them with invite and send state, deleting and re-marking them by status and folder
 * version, paging ids and Uids, keeping folder counters in EmailFolderCounters, and backfilling
 * WasSent. Every method opens its own connection. Writes that must succeed or fail together open
 * it explicitly and use a transaction. Create, UpdateDraft and every read through MapMessages pass
 * messages to EnsureFromAccountResolved. That method normalises the sender address, links the
 * sender to a Contacts row by e-mail, and writes the link back for messages already stored.
 * FolderVersion ties each message to one generation of its folder, and several queries filter on
 * it.
 */
using System.Data;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Impl.Emails
{
    /// <summary>
    /// The members of <see cref="IEmailMessageRepository"/> that EmailMessageRepository.cs lacks, in
    /// T-SQL, from the PostgreSQL EmailMessageRepository (005): folder versions and message statuses,
    /// the IMAP uid links, counters, drafts and sender accounts.
    /// </summary>
    public sealed partial class EmailMessageRepository
    {
        /// <summary>
        /// The message columns with the invite method and state.
        /// </summary>
        private const string SelectFull =
            "SELECT em.[HasThreadAttachments], em.[MessageId], em.[IsDeleted], em.[Id], em.[Subject], em.[From], " +
            "em.[FromAccount], em.[FromAddress], em.[FromDisplayName], em.[To], em.[Cc], " +
            "em.[Bcc], em.[Body], em.[HtmlBody], em.[FolderId], em.[OwnerId], em.[Uid], " +
            "em.[WasSent], em.[WasRead], em.[Date], em.[HasAttachments], em.[Important], " +
            "em.[Size], em.[ParentId], em.[HasChildren], em.[Labels], em.[ThreadId], " +
            "em.[Timestamp], ei.[Method] AS [Method], ei.[State] AS [InviteStatus], em.[ReplyToId], em.[ReplyTo], " +
            "em.[AutoSubmitted], em.[IsDispositionNotificationTo], em.[IsReturnReceiptTo], em.[MdnSent] " +
            "FROM [dbo].[EmailMessages] em " +
            "LEFT JOIN [dbo].[EventEmailInvite] ei ON ei.[MessageId] = em.[Id] ";

        /// <summary>
        /// Holds only the column list, with no FROM. It must be followed by
        /// SelectWithContactSources, and any extra columns, such as those GetByIds adds, go between
        /// the two.
        /// </summary>
        private const string SelectWithContactFields =
            "SELECT em.[HasThreadAttachments], em.[MessageId], em.[IsDeleted], em.[Id], em.[Subject], em.[From], " +
            "em.[FromAccount], em.[FromAddress], em.[FromDisplayName], em.[To], em.[Cc], " +
            "em.[Bcc], em.[Body], em.[HtmlBody], em.[FolderId], em.[OwnerId], em.[Uid], " +
            "em.[WasSent], em.[WasRead], em.[Date], em.[HasAttachments], em.[Important], " +
            "em.[Size], em.[ParentId], em.[HasChildren], em.[Labels], em.[ThreadId], " +
            "em.[Timestamp], ei.[Method] AS [Method], ei.[State] AS [InviteStatus], em.[ReplyToId], em.[ReplyTo], " +
            "em.[AutoSubmitted], em.[IsDispositionNotificationTo], em.[IsReturnReceiptTo], em.[MdnSent], c.[FullName] AS [FromName], si.[Status] AS [SendStatus], si.[LastSmtpError], si.[LastImapError], si.[SmtpStatus], si.[ImapStatus] ";

        /// <summary>
        /// The inner join on the folder's current Version hides messages whose FolderVersion is
        /// older, unlike SelectFull, which has no folder join at all.
        /// </summary>
        private const string SelectWithContactSources =
            "FROM [dbo].[EmailMessages] em " +
            "LEFT JOIN [dbo].[EventEmailInvite] ei ON ei.[MessageId] = em.[Id] " +
            "LEFT JOIN [dbo].[Contacts] c ON c.[Id] = em.[FromAccount] " +
            "LEFT JOIN [dbo].[EmailMessageSendItems] si ON si.[EmailMessageId] = em.[Id] " +
            "INNER JOIN [dbo].[EmailFolders] ef ON ef.[Id] = em.[FolderId] AND ef.[Version] = em.[FolderVersion] ";

        /// <summary>
        /// Accounts (Contacts.Id) by lower-cased e-mail, for FromAccount / FromDisplayName.
        /// </summary>
        private const string AccountsSelectSql = "SELECT [Id], [Email], [FullName] FROM [dbo].[Contacts] WHERE LOWER([Email]) IN @emailsLower";

        /// <summary>
        /// Dapper runs this once for each object built in EnsureFromAccountResolved, whose property
        /// names match these parameters.
        /// </summary>
        private const string UpdateFromAccountSql =
            "UPDATE [dbo].[EmailMessages] SET [FromAccount] = @accountId, [FromAddress] = @fromAddress, [FromDisplayName] = @fromDisplayName WHERE [Id] = @id";

        /// <inheritdoc />
        public void Delete(IList<long> ids)
        {
            // A null list throws from Any. An empty one returns before a connection is opened.
            if (!ids.Any()) return;
            // Invites, files and attachments go before the messages; the Files subquery runs while
            // the attachment rows still exist.
            const string sql = @"DELETE FROM [dbo].[EventEmailInvite] WHERE [MessageId] IN @ids;
DELETE FROM [dbo].[Files] WHERE [Id] IN (SELECT [FileId] FROM [dbo].[EmailAttachments] WHERE [MessageId] IN @ids);
DELETE FROM [dbo].[EmailAttachments] WHERE [MessageId] IN @ids;
DELETE FROM [dbo].[EmailMessages] WHERE [Id] IN @ids;";
            // The four statements go in one command, and Dapper expands @ids into a parameter list
            // in each of them.
            using var db = GetConnection();
            db.Execute(sql, new { ids });
        }

        /// <inheritdoc />
        public void DeleteAttachmentsByHash(List<string> filenamesHashes)
        {
            if (filenamesHashes == null || filenamesHashes.Count == 0) return;
            // The stored files go first, while the attachment rows still point at them.
            const string sql = @"DELETE FROM [dbo].[Files] WHERE [Id] IN (SELECT [FileId] FROM [dbo].[EmailAttachments] WHERE [Hash] IN @hashes);
DELETE FROM [dbo].[EmailAttachments] WHERE [Hash] IN @hashes;";
            using var db = GetConnection();
            // The connection is opened by hand because a transaction can only begin on an open
            // connection.
            db.Open();
            using var transaction = db.BeginTransaction();
            // Duplicate hashes are removed before the IN expansion, and both deletes commit
            // together.
            db.Execute(sql, new { hashes = filenamesHashes.Distinct().ToArray() }, transaction);
            transaction.Commit();
        }

        /// <inheritdoc />
        public void Create(EmailMessage item, ISessionContext sessionContext)
        {
            ArgumentNullException.ThrowIfNull(item);

            // OUTPUT INSERTED.[Id] returns the new identity value, which ExecuteScalar reads
            // straight into item.Id.
            const string sql = "INSERT INTO [dbo].[EmailMessages] ([ReplyToId],[Subject],[From],[FromAccount],[FromAddress],[FromDisplayName],[To],[Cc],[Bcc],[Body],[HtmlBody],[FolderId],[Labels],[Uid],[WasRead],[WasSent],[WasReplied],[HasAttachments],[HasThreadAttachments],[IsDeleted],[OwnerId],[ParentId],[HasChildren],[Size],[Date],[Important],[MessageId],[ReplyTo],[AutoSubmitted],[IsDispositionNotificationTo],[IsReturnReceiptTo]) " +
                               "OUTPUT INSERTED.[Id] VALUES(@ReplyToId,@Subject,@From,@FromAccount,@FromAddress,@FromDisplayName,@To,@Cc,@Bcc,@Body,@HtmlBody,@FolderId,@Labels,@Uid,@WasRead,@WasSent,@WasReplied,@HasAttachments,@HasThreadAttachments,@IsDeleted,@OwnerId,@ParentId,@HasChildren,@Size,@Date,@Important,@MessageId,@ReplyTo,@AutoSubmitted,@IsDispositionNotificationTo,@IsReturnReceiptTo)";
            using var db = GetConnection();
            // Resolution runs before the insert, so the resolved From, FromAccount, FromAddress
            // and FromDisplayName are what get inserted. The resolver writes back only messages
            // whose Id is above zero.
            EnsureFromAccountResolved([item], db);
            // A missing display name stays null rather than becoming an empty string.
            var fromDisplayName = string.IsNullOrEmpty(item.FromDisplayName) ? null : EscapeString(item.FromDisplayName);
            // Address and label lists are stored as semicolon-joined text, with a null list giving
            // an empty string. From is stored as its ToString text. Status and FolderVersion are
            // not in the column list.
            item.Id = db.ExecuteScalar<long>(sql, new
            {
                item.MessageId,
                Body = EscapeString(item.Body),
                item.FolderId,
                HtmlBody = EscapeString(item.HtmlBody),
                item.OwnerId,
                Subject = EscapeString(item.Subject),
                item.ParentId,
                item.Uid,
                item.WasRead,
                item.WasSent,
                Bcc = string.Join(";", item.Bcc ?? []),
                Cc = string.Join(";", item.Cc ?? []),
                To = string.Join(";", item.To ?? []),
                item.Size,
                From = EscapeString(item.From?.ToString()),
                item.FromAccount,
                item.FromAddress,
                FromDisplayName = fromDisplayName,
                item.Date,
                item.HasAttachments,
                item.HasThreadAttachments,
                item.Important,
                item.WasReplied,
                item.HasChildren,
                item.IsDeleted,
                Labels = string.Join(";", item.Labels ?? []),
                item.ReplyToId,
                item.ReplyTo,
                item.AutoSubmitted,
                item.IsDispositionNotificationTo,
                item.IsReturnReceiptTo
            });
        }

        /// <summary>
        /// Null and empty give an empty string; NUL characters are dropped.
        /// </summary>
        private static string EscapeString(string value)
        {
            // A null Subject or Body is therefore stored as an empty string, never as NULL.
            return string.IsNullOrEmpty(value) ? string.Empty : value.Replace("\0", "");
        }

        /// <inheritdoc />
        public void UpdateDraft(EmailMessage item, ISessionContext sessionContext)
        {
            ArgumentNullException.ThrowIfNull(item);

            // A draft without a Uid gets the negated message Id (Id 42 gives Uid -42).
            if (item.Uid == 0)
                item.Uid = -item.Id;

            // The resolver runs before data is built so the anonymous object picks up the resolved
            // sender fields. Because a draft already has an Id, a found account is also written
            // back by the resolver's own UPDATE before this one.
            using var db = GetConnection();
            EnsureFromAccountResolved([item], db);
            // Only these columns are written. WasRead, WasSent, OwnerId, MessageId, Status and
            // FolderVersion keep their stored values.
            var data = new
            {
                Subject = EscapeString(item.Subject),
                From = EscapeString(item.From?.ToString()),
                item.FromAccount,
                item.FromAddress,
                FromDisplayName = string.IsNullOrEmpty(item.FromDisplayName) ? null : EscapeString(item.FromDisplayName),
                To = string.Join(";", item.To ?? []),
                Cc = string.Join(";", item.Cc ?? []),
                Bcc = string.Join(";", item.Bcc ?? []),
                Body = EscapeString(item.Body),
                HtmlBody = EscapeString(item.HtmlBody),
                item.HasAttachments,
                item.Size,
                item.Date,
                item.HasChildren,
                item.HasThreadAttachments,
                item.FolderId,
                item.Id,
                item.ParentId,
                item.Uid,
                item.Important,
                item.WasReplied,
                Labels = item.Labels != null ? string.Join(',', item.Labels) : string.Empty,
                item.ReplyTo,
                item.IsDispositionNotificationTo
            };

            const string sql = "UPDATE [dbo].[EmailMessages] SET [Subject]=@Subject, [From]=@From, [FromAccount]=@FromAccount, [FromAddress]=@FromAddress, [FromDisplayName]=@FromDisplayName, [To]=@To, [Cc]=@Cc, [Bcc]=@Bcc, [Body]=@Body, [HtmlBody]=@HtmlBody, [HasAttachments]=@HasAttachments, [Size]=@Size, [Date]=@Date, [Labels]=@Labels, [HasChildren]=@HasChildren, [HasThreadAttachments]=@HasThreadAttachments, [Important]=@Important, [Uid]=@Uid, [WasReplied]=@WasReplied, [ParentId]=@ParentId, [FolderId]=@FolderId, [ReplyTo]=@ReplyTo, [IsDispositionNotificationTo]=@IsDispositionNotificationTo WHERE [Id]=@Id;";
            // If no row has item.Id, nothing changes and no error is raised, since the affected
            // count is not checked.
            db.Execute(sql, data);
        }

        /// <inheritdoc />
        public List<EmailMessage> GetByIds(ICollection<long> ids, bool isApi = false, ISessionContext ctx = null)
        {
            // A null collection throws, and an empty one returns without a query.
            ArgumentNullException.ThrowIfNull(ids);

            if (ids.Count == 0)
            {
                return new List<EmailMessage>(0);
            }

            // The API form adds the sender's name, the send state and the scheduled sending.
            var sql = isApi
                ? SelectWithContactFields + ", ts.[SendTime], ts.[Type] " + SelectWithContactSources + "LEFT JOIN [dbo].[EmailTimeSentItems] ts ON ts.[MessageId] = em.[Id] "
                : SelectFull;

            using var db = GetConnection();
            // The API query joins the folder on its current Version, so it can return fewer
            // messages than ids. The plain query returns every match. Neither sets a row order.
            var items = db.Query<EmailMessageData>(sql + "WHERE em.[Id] IN @ids", new { ids }).ToList();
            // Mapping also resolves senders, so a read can write FromAccount, FromAddress and
            // FromDisplayName back to stored rows.
            return MapMessages(db, items, isApi);
        }

        /// <inheritdoc />
        public List<long> GetUidsByIds(ICollection<long> ids, bool isApi = false, ISessionContext ctx = null)
        {
            using var db = GetConnection();
            // One Uid is returned per found row in no set order, so positions in the result do not
            // line up with ids.
            return db.Query<long>("SELECT em.[Uid] FROM [dbo].[EmailMessages] AS em WHERE em.[Id] IN @ids", new { ids }).ToList();
        }

        /// <inheritdoc />
        public int DeleteByCleanTask(long folderId, int folderVersion, int batchSize)
        {
            // A zero or negative batch returns 0 without touching the database.
            if (batchSize <= 0) return 0;

            // At most batchSize messages of one folder version in Deleting status, lowest Id first;
            // callers repeat until nothing is deleted.
            const string sql = "DELETE FROM [dbo].[EmailMessages] WHERE [Id] IN (SELECT TOP (@batchSize) [Id] FROM [dbo].[EmailMessages] WHERE [FolderId] = @folderId AND [FolderVersion] = @folderVersion AND [Status] = @status ORDER BY [Id] );";
            using var db = GetConnection();
            // Returns the number of rows removed. Example: 250 matching rows with batchSize 100
            // give calls returning 100, 100, 50 and then 0.
            return db.Execute(sql, new
            {
                folderId,
                folderVersion,
                status = (int)EmailMessageStatus.Deleting,
                batchSize
            });
        }

        /// <inheritdoc />
        public void UpdateParent(string threadId, long folderId, ISessionContext ctx = null)
        {
            // Within one folder and thread the message with the highest Id becomes the parent of the
            // others.
            const string sql = "WITH max_id AS (SELECT MAX([Id]) AS max_id FROM [dbo].[EmailMessages] WHERE [FolderId] = @folderId AND [ThreadId] = @threadId) UPDATE [dbo].[EmailMessages] SET [ParentId] = (SELECT max_id FROM max_id) WHERE [FolderId] = @folderId AND [ThreadId] = @threadId AND [Id] <> (SELECT max_id FROM max_id);";
            using var db = GetConnection();
            // Example: messages 5, 9 and 12 in the thread give 5 and 9 a ParentId of 12, while 12
            // keeps its own. A null threadId matches no row, since = NULL is never true.
            db.Execute(sql, new { threadId, folderId });
        }

        /// <inheritdoc />
        public bool WasDeleted(string messageId, long userEmailId, bool wasSent)
        {
            // A blank messageId counts as never deleted, without a query.
            if (string.IsNullOrWhiteSpace(messageId))
            {
                return false;
            }

            // EXISTS is cast to bit so ExecuteScalar<bool> always gets 1 or 0 and never NULL.
            const string sql = "SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM [dbo].[EmailMessagesDeleted] WHERE [MessageId] = @messageId AND [UserEmailId] = @userEmailId AND [WasSent] = @wasSent) THEN 1 ELSE 0 END AS bit)";
            using var db = GetConnection();
            return db.ExecuteScalar<bool>(sql, new { messageId, userEmailId, wasSent });
        }

        /// <inheritdoc />
        public void MoveScheduledMessagesToFolder(long outboxFolderId, long scheduledFolderId, ISessionContext sessionContext = null)
        {
            // Non-positive ids, or moving a folder onto itself, make the call do nothing.
            if (outboxFolderId <= 0 || scheduledFolderId <= 0 || outboxFolderId == scheduledFolderId)
            {
                return;
            }

            // Only outbox messages with a time-sent item of the scheduled type move; all others
            // stay in the outbox.
            const string sql = "UPDATE em SET [FolderId] = @scheduledFolderId FROM [dbo].[EmailMessages] em WHERE em.[FolderId] = @outboxFolderId AND EXISTS (SELECT 1 FROM [dbo].[EmailTimeSentItems] ts WHERE ts.[MessageId] = em.[Id] AND ts.[Type] = @scheduledType)";
            using var db = GetConnection();
            db.Execute(sql, new
            {
                outboxFolderId,
                scheduledFolderId,
                scheduledType = (int)Storage.Server.Contracts.Messages.PlanSendEmailType.Sheduled
            });
        }

        /// <inheritdoc />
        public void SaveDeleted(string messageId, long userEmailId, bool wasSent)
        {
            // A blank messageId is ignored, so no marker row is stored for it.
            if (string.IsNullOrWhiteSpace(messageId))
            {
                return;
            }

            // Repeated calls for the same (MessageId, UserEmailId, WasSent) add nothing.
            const string sql = "INSERT INTO [dbo].[EmailMessagesDeleted] ([MessageId], [UserEmailId], [WasSent]) SELECT @messageId, @userEmailId, @wasSent WHERE NOT EXISTS (SELECT 1 FROM [dbo].[EmailMessagesDeleted] WITH (UPDLOCK, HOLDLOCK) WHERE [MessageId] = @messageId AND [UserEmailId] = @userEmailId AND [WasSent] = @wasSent);";
            // UPDLOCK and HOLDLOCK keep the checked range locked until the insert ends, so a
            // concurrent call with the same key waits instead of also passing the NOT EXISTS
            // check.
            using var db = GetConnection();
            db.Execute(sql, new { messageId, userEmailId, wasSent });
        }

        /// <inheritdoc />
        public void UpdateTreadIdInMailbox(List<string> ids, string threadId, long userEmailId, ISessionContext ctx = null)
        {
            // Rows already holding this ThreadId are not written.
            const string sql = "UPDATE [dbo].[EmailMessages] SET [ThreadId] = @threadId WHERE [MessageId] IN @ids AND ([ThreadId] <> @threadId OR [ThreadId] IS NULL) AND [FolderId] IN (SELECT [Id] FROM [dbo].[EmailFolders] WHERE [UserEmailId] = @userEmailId)";
            // Matches on the header MessageId, not the row Id, across every folder of mailbox
            // userEmailId. Copies of a message in several folders therefore all get the thread.
            using var db = GetConnection();
            db.Execute(sql, new { ids, threadId, userEmailId });
        }

        /// <inheritdoc />
        public async Task<List<long>> GetIdsAsync(EmailMessageStatus status, long lastId, long folderId, int folderVersion, int limit, ISessionContext ctx)
        {
            // Keyset paging: lastId is the last Id of the previous page.
            const string sql = "SELECT TOP (@limit) em.[Id] FROM [dbo].[EmailMessages] AS em WHERE em.[Id] > @lastId AND em.[Status] = @status AND em.[FolderId] = @folderId AND em.[FolderVersion] = @folderVersion ORDER BY em.[Id] ";
            // Example: lastId 0 and limit 3 return the three lowest matching Ids, say 4, 7 and 9;
            // the next call passes 9. An empty list marks the end.
            using var db = GetConnection();
            return (await db.QueryAsync<long>(sql, new { lastId, status = (int)status, folderId, folderVersion, limit }).ConfigureAwait(false)).ToList();
        }

        /// <inheritdoc />
        public async Task<List<EmailMessageUidLink>> GetUidLinksAsync(EmailMessageStatus status, long lastId, long folderId, int folderVersion, int limit, ISessionContext ctx)
        {
            // Same filter and paging as GetIdsAsync, but each Id comes with its Uid.
            const string sql = "SELECT TOP (@limit) em.[Id], em.[Uid] FROM [dbo].[EmailMessages] AS em WHERE em.[Id] > @lastId AND em.[Status] = @status AND em.[FolderId] = @folderId AND em.[FolderVersion] = @folderVersion ORDER BY em.[Id] ";
            using var db = GetConnection();
            return (await db.QueryAsync<EmailMessageUidLink>(sql, new { lastId, status = (int)status, folderId, folderVersion, limit }).ConfigureAwait(false)).ToList();
        }

        /// <inheritdoc />
        public void SetStatus(IList<long> ids, EmailMessageStatus status, ISessionContext ctx = null)
        {
            if (ids == null || ids.Count == 0) return;

            using var db = GetConnection();
            // All ids are set in one statement. Ids without a row are skipped silently.
            db.Execute("UPDATE [dbo].[EmailMessages] SET [Status] = @status WHERE [Id] IN @ids;", new { status = (int)status, ids = ids.ToArray() });
        }

        /// <summary>
        /// Unread count as total and read counts over the same filters as GetCount, deleted
        /// messages left out.
        /// </summary>
        Counters IEmailMessageRepository.GetUnreadCount(GetEmailMessageRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // The list returned by GetCondition is extended here, so the deleted filter is joined
            // to its conditions with AND.
            var conditions = GetCondition(request, out var p);
            conditions.Add("em.[IsDeleted]=0");
            // COUNT skips the NULL that the CASE gives for unread rows. Example: 10 undeleted
            // messages with 3 read give TotalCount 10 and ReadCount 3, so 7 are unread.
            var sql = "SELECT COUNT(*) AS TotalCount, COUNT(CASE WHEN em.[WasRead] = 1 THEN 1 END) AS ReadCount FROM [dbo].[EmailMessages] em WITH(nolock) " + SqlHelper.GetWhere(conditions, " AND ");

            using var db = GetConnection();
            // The query returns a single aggregate row, which FirstOrDefault takes.
            return db.Query<Counters>(sql, p, commandType: CommandType.Text).FirstOrDefault();
        }

        /// <inheritdoc />
        public List<Counters> GetsCounters(GetCounterRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Stored counters for the other folders come first, followed by the live counts for
            // outbox folders.
            var list = new List<Counters>();
            if (request.OtherIds.FastAny())
            {
                // Other folders are read from the stored counters, outbox folders counted live.
                list.AddRange(GetCountersFromTable(request.OtherIds, request.ShowThreads));
            }

            if (request.OutboxIds.FastAny())
            {
                var conditions = new List<string>
                {
                    "em.[FolderId] IN @outboxIds",
                    "em.[IsDeleted] = 0"
                };
                // With threads shown, only root messages (no ParentId) are counted. This matches
                // the thread columns used for the other folders.
                if (request.ShowThreads)
                {
                    conditions.Add("em.[ParentId] IS NULL");
                }

                // Only messages without a scheduled sending, or with one of Type 1.
                conditions.Add("(si.[Type] IS NULL OR si.[Type] = 1)");
                // The LEFT JOIN keeps messages without a time-sent item, whose si.[Type] is then
                // NULL and passes the filter.
                var sql = "SELECT em.[FolderId], em.[WasRead], COUNT(1) AS [Count] FROM [dbo].[EmailMessages] em LEFT JOIN [dbo].[EmailTimeSentItems] si ON si.[MessageId] = em.[Id] " + SqlHelper.GetWhere(conditions, " AND ") + " GROUP BY em.[FolderId], em.[WasRead]";
                using var db = GetConnection();
                // Up to two rows a folder (read, unread) merged into one counter.
                list.AddRange(db.Query<CounterRow>(sql, new { outboxIds = request.OutboxIds }).GroupBy(x => x.FolderId).Select(g =>
                {
                    // Example: rows (read, 4) and (unread, 6) for folder 7 give Id 7, TotalCount
                    // 10 and ReadCount 4. A folder with no matching messages gets no counter.
                    var read = g.Where(x => x.WasRead).Sum(x => x.Count);
                    return new Counters
                    {
                        Id = g.Key,
                        TotalCount = read + g.Where(x => !x.WasRead).Sum(x => x.Count),
                        ReadCount = read
                    };
                }));
            }

            return list;
        }

        /// <inheritdoc />
        public void RecalcFolderCounters(IList<long> folderIds)
        {
            if (!folderIds.FastAny())
                return;

            // Non-positive ids are dropped and duplicates removed; for example, [3, 0, 3, 5]
            // becomes [3, 5].
            var distinct = folderIds.Where(x => x > 0).Distinct().ToArray();
            if (distinct.Length == 0)
                return;

            // A row for every requested folder: one without undeleted messages gets zeros.
            const string sql = @"MERGE [dbo].[EmailFolderCounters] AS target
USING (SELECT ids.[id] AS [FolderId], COALESCE(a.total, 0) AS [Total], COALESCE(a.readcnt, 0) AS [Read], COALESCE(a.tt, 0) AS [ThreadTotal], COALESCE(a.tr, 0) AS [ThreadRead]
	FROM (SELECT CAST([value] AS bigint) AS [id] FROM OPENJSON(@ids)) AS ids
	LEFT JOIN (
		SELECT em.[FolderId] AS fid,
			COUNT(*) AS total,
			COUNT(CASE WHEN em.[WasRead] = 1 THEN 1 END) AS readcnt,
			COUNT(CASE WHEN em.[ParentId] IS NULL THEN 1 END) AS tt,
			COUNT(CASE WHEN em.[ParentId] IS NULL AND em.[WasRead] = 1 THEN 1 END) AS tr
		FROM [dbo].[EmailMessages] em
		WHERE em.[FolderId] IN (SELECT CAST([value] AS bigint) FROM OPENJSON(@ids)) AND em.[IsDeleted] = 0
		GROUP BY em.[FolderId]) a ON a.fid = ids.[id]) AS source
ON target.[FolderId] = source.[FolderId]
WHEN MATCHED THEN UPDATE SET [Total] = source.[Total], [Read] = source.[Read], [ThreadTotal] = source.[ThreadTotal], [ThreadRead] = source.[ThreadRead]
WHEN NOT MATCHED THEN INSERT ([FolderId], [Total], [Read], [ThreadTotal], [ThreadRead]) VALUES (source.[FolderId], source.[Total], source.[Read], source.[ThreadTotal], source.[ThreadRead]);";
            // Counts are recomputed from EmailMessages and overwrite the stored values rather than
            // being adjusted, so repeating the call gives the same row.
            using var db = GetConnection();
            // The ids travel as one JSON array string read with OPENJSON, so the parameter count
            // does not grow with the list.
            db.Execute(sql, new { ids = System.Text.Json.JsonSerializer.Serialize(distinct) });
        }

        /// <inheritdoc />
        public List<Counters> GetCountersFromTable(IList<long> folderIds, bool showThreads)
        {
            if (!folderIds.FastAny())
                return new List<Counters>();

            // Same cleaning as in RecalcFolderCounters; nothing valid left means no query.
            var ids = folderIds.Where(x => x > 0).Distinct().ToArray();
            if (ids.Length == 0)
                return new List<Counters>();

            // ThreadTotal/ThreadRead hold the counts of root messages only.
            var totalColumn = showThreads ? "[ThreadTotal]" : "[Total]";
            var readColumn = showThreads ? "[ThreadRead]" : "[Read]";
            // Folders whose chosen total is zero, or that have no counter row, are left out rather
            // than returned with zeros.
            var sql = $"SELECT [FolderId] AS [Id], {totalColumn} AS [TotalCount], {readColumn} AS [ReadCount] FROM [dbo].[EmailFolderCounters] WHERE [FolderId] IN @ids AND {totalColumn} > 0";

            using var db = GetConnection();
            return db.Query<Counters>(sql, new { ids }).ToList();
        }

        /// <inheritdoc />
        public (long LastProcessedId, int ProcessedCount) BackfillWasSentForOutgoingMessages(long lastProcessedId, int batchSize)
        {
            // A non-positive batch leaves the position unchanged and reports no work.
            if (batchSize <= 0)
                return (lastProcessedId, 0);

            // Messages in Sent folders sent from the mailbox's own address get WasSent; nothing
            // updated returns the incoming lastProcessedId and 0, the end of the backfill.
            const string sql = @"DECLARE @updated TABLE ([Id] bigint);
UPDATE m SET [WasSent] = 1 OUTPUT INSERTED.[Id] INTO @updated
FROM [dbo].[EmailMessages] m
WHERE m.[Id] IN (
	SELECT TOP (@batchSize) c.[Id]
	FROM [dbo].[EmailMessages] c
	INNER JOIN [dbo].[EmailFolders] f ON f.[Id] = c.[FolderId]
	INNER JOIN [dbo].[UserEmails] ue ON ue.[Id] = f.[UserEmailId]
	WHERE c.[Id] > @lastProcessedId
	  AND c.[WasSent] = 0
	  AND c.[IsDeleted] = 0
	  AND f.[Type] = @sentFolderType
	  AND c.[FromAddress] IS NOT NULL
	  AND c.[FromAddress] <> ''
	  AND c.[FromAddress] = ue.[Email]
	ORDER BY c.[Id]);
SELECT COALESCE(MAX([Id]), @lastProcessedId) AS [LastProcessedId], COUNT([Id]) AS [UpdatedCount] FROM @updated;";

            using var db = GetConnection();
            // The UPDATE records the changed ids in a table variable, and the final SELECT returns
            // the highest of them and their count. Example: lastProcessedId 100, batchSize 2 and
            // matching Ids 105 and 130 give (130, 2), so the next call starts above 130.
            var result = db.QuerySingle<WasSentBackfillBatchResult>(sql, new
            {
                lastProcessedId,
                batchSize,
                sentFolderType = (int)EmailFolderType.Sent
            });

            return (result.LastProcessedId, result.UpdatedCount);
        }

        /// <inheritdoc />
        public void SaveData(List<EmailMessageData> messages, EmailMessageDataItems items, ISessionContext sessionContext = null)
        {
            // Only the columns of the set flags; Folder writes FolderVersion with FolderId.
            var set = new List<string>();
            // Only flags set in items add a SET clause, so other columns keep their stored values
            // whatever the objects carry. Example: Read | Important gives SET [Important] =
            // @Important,[WasRead] = @WasRead, in the order of these checks.
            if (items.HasFlag(EmailMessageDataItems.Labels)) set.Add("[Labels] = @Labels");
            if (items.HasFlag(EmailMessageDataItems.Important)) set.Add("[Important] = @Important");
            if (items.HasFlag(EmailMessageDataItems.Read)) set.Add("[WasRead] = @WasRead");
            if (items.HasFlag(EmailMessageDataItems.Uid)) set.Add("[Uid] = @Uid");
            if (items.HasFlag(EmailMessageDataItems.Folder)) set.Add("[FolderId] = @FolderId, [FolderVersion] = @FolderVersion");
            if (items.HasFlag(EmailMessageDataItems.WasSent)) set.Add("[WasSent] = @WasSent");
            if (items.HasFlag(EmailMessageDataItems.WasReplied)) set.Add("[WasReplied] = @WasReplied");
            if (items.HasFlag(EmailMessageDataItems.ThreadId)) set.Add("[ThreadId] = @ThreadId");
            if (items.HasFlag(EmailMessageDataItems.HasThreadAttachments)) set.Add("[HasThreadAttachments] = @HasThreadAttachments");
            if (items.HasFlag(EmailMessageDataItems.ParentId)) set.Add("[ParentId] = @ParentId");
            if (items.HasFlag(EmailMessageDataItems.HasChildren)) set.Add("[HasChildren] = @HasChildren");
            if (items.HasFlag(EmailMessageDataItems.HasAttachments)) set.Add("[HasAttachments] = @HasAttachments");
            if (items.HasFlag(EmailMessageDataItems.MdnSent)) set.Add("[MdnSent] = @MdnSent");

            // Every message object must carry Id and each property named in the clauses, since
            // Dapper binds them by name.
            using var db = GetConnection();
            // Run once per message.
            db.Execute("UPDATE [dbo].[EmailMessages] SET " + string.Join(",", set) + " WHERE [Id] = @Id", messages);
        }

        /// <inheritdoc />
        public void MoveScheduledMessagesToTrash(List<EmailMessageData> messages)
        {
            if (!messages.FastAny())
                return;

            // The folder and Uid move and the removal of the sending items in one transaction.
            var messageIds = messages.Select(x => x.Id).Distinct().ToArray();
            using var db = GetConnection();
            // Opened by hand so the transaction below can begin on it.
            db.Open();
            using var transaction = db.BeginTransaction();
            try
            {
                // Each message gets its own FolderId and Uid, with one statement run per element.
                // FolderVersion is left as stored.
                db.Execute("UPDATE [dbo].[EmailMessages] SET [FolderId]=@FolderId, [Uid]=@Uid WHERE [Id]=@Id", messages, transaction);
                // The ids were de-duplicated before this IN expansion. Both sending tables lose
                // their rows for these messages.
                db.Execute("DELETE FROM [dbo].[EmailTimeSentItems] WHERE [MessageId] IN @messageIds", new { messageIds }, transaction);
                db.Execute("DELETE FROM [dbo].[EmailMessageSendItems] WHERE [EmailMessageId] IN @messageIds", new { messageIds }, transaction);
                transaction.Commit();
            }
            catch
            {
                // Any failure undoes all three statements, and the exception is then rethrown
                // unchanged.
                transaction.Rollback();
                throw;
            }
        }

        /// <inheritdoc />
        public List<EmailMessageData> GetData(GetEmailMessageDataRequest request, EmailMessageDataItems items)
        {
            ArgumentNullException.ThrowIfNull(request);
            // The base columns are always read. Of the flags in items, only IsRevoked changes the
            // query.
            var sql = "SELECT m.[Id], m.[OwnerId], m.[ParentId], m.[FolderId], m.[Labels], m.[WasRead], m.[WasSent], m.[WasReplied], m.[IsDeleted], m.[Important], m.[Uid], m.[To], m.[From], m.[FromAccount], m.[ThreadId]";
            // IsRevoked: a revoke request exists for the MessageId and the mailbox of the folder.
            var needsRevokedJoin = items.HasFlag(EmailMessageDataItems.IsRevoked);
            if (needsRevokedJoin)
            {
                sql += ", CAST(CASE WHEN r.[MessageId] IS NOT NULL THEN 1 ELSE 0 END AS bit) AS [IsRevoked]";
            }

            sql += " FROM [dbo].[EmailMessages] m ";
            if (needsRevokedJoin)
            {
                // The LEFT JOINs keep messages with no folder, mailbox or revoke request; such
                // messages then read as not revoked.
                sql += " LEFT JOIN [dbo].[EmailFolders] f ON f.[Id] = m.[FolderId]" +
                       " LEFT JOIN [dbo].[UserEmails] ue ON ue.[Id] = f.[UserEmailId]" +
                       " LEFT JOIN [dbo].[RevokeEmailMessageRequests] r ON r.[MessageId] = m.[MessageId] AND r.[Email] = ue.[Email]";
            }

            // A parameter is added only for each clause that is actually used.
            var p = new DynamicParameters();
            // Ids win; the folder and Uid bounds (inclusive, open at zero or less) apply otherwise.
            if (request.Ids?.Count > 0)
            {
                sql += " WHERE m.[Id] IN @ids";
                p.Add("ids", request.Ids);
            }
            else
            {
                sql += " WHERE m.[FolderId] = @FolderId";
                p.Add("FolderId", request.FolderId);
                // Example: MinUid 10 with MaxUid 0 selects the folder's messages with Uid 10 and
                // above.
                if (request.MinUid > 0)
                {
                    sql += " AND m.[Uid] >= @minUid";
                    p.Add("minUid", request.MinUid);
                }

                if (request.MaxUid > 0)
                {
                    sql += " AND m.[Uid] <= @maxUid";
                    p.Add("maxUid", request.MaxUid);
                }
            }

            using var db = GetConnection();
            // There is no ORDER BY, so the row order is not set.
            return db.Query<EmailMessageData>(sql, p).ToList();
        }

        /// <inheritdoc />
        public long GetMessageId(long folderId, long uid, long userId)
        {
            using var db = GetConnection();
            // 0 when no message matches; more than one match throws.
            return db.QuerySingleOrDefault<long>("SELECT [Id] FROM [dbo].[EmailMessages] WHERE [FolderId] = @folderId AND [Uid] = @uid AND [OwnerId] = @userId", new { folderId, uid, userId });
        }

        /// <inheritdoc />
        public void ClearIsDeletedForRootsAndChildren(long ownerId, long[] rootIds)
        {
            if (!rootIds.FastAny())
                return;
            // Roots and their direct children.
            const string sql = "UPDATE [dbo].[EmailMessages] SET [IsDeleted] = 0 WHERE [OwnerId] = @ownerId AND ([Id] IN @rootIds OR [ParentId] IN @rootIds);";
            // Example: rootIds [5] restores message 5 and every message of ownerId whose ParentId
            // is 5; the children's own children are not touched.
            using var db = GetConnection();
            db.Execute(sql, new { ownerId, rootIds });
        }

        /// <inheritdoc />
        public FolderStat GetImapStat(long folderId, ISessionContext sessionContext)
        {
            // MaxUid is NULL for an empty folder, with Count 0.
            const string sql = "SELECT MAX([Uid]) AS MaxUid, COUNT(1) AS [Count] FROM [dbo].[EmailMessages] WHERE [FolderId] = @folderId";
            // An aggregate without GROUP BY yields exactly one row, so QuerySingle does not throw
            // for an empty folder.
            using var db = GetConnection();
            return db.QuerySingle<FolderStat>(sql, new { folderId });
        }

        /// <inheritdoc />
        public async Task<List<EmailMessageUidLink>> GetFolderMessageLinksAsync(long folderId, long lastId, int limit, ISessionContext sessionContext)
        {
            // Messages in Ready status, paged by ascending Id.
            const string sql = "SELECT TOP (@limit) [Id], [Uid] FROM [dbo].[EmailMessages] WHERE [FolderId] = @folderId AND [Status] = @status AND [Id] > @lastId ORDER BY [Id]";
            // Unlike GetUidLinksAsync, this ignores FolderVersion and returns Ready messages of
            // any version.
            using var db = GetConnection();
            return (await db.QueryAsync<EmailMessageUidLink>(sql, new { folderId, status = (int)EmailMessageStatus.Ready, lastId, limit }).ConfigureAwait(false)).ToList();
        }

        /// <inheritdoc />
        public async Task<int> MoveToFolderAsync(long targetFolderId, int targetFolderVersion, IReadOnlyCollection<EmailMessageUidLink> messages, ISessionContext sessionContext)
        {
            // A null collection throws, and an empty one reports 0 without a query.
            ArgumentNullException.ThrowIfNull(messages);
            if (messages.Count == 0)
                return 0;

            // Each message gets its own new Uid, passed as a JSON array of Id/Uid pairs.
            const string sql = "UPDATE em SET [FolderId] = @targetFolderId, [Uid] = batch.[Uid], [FolderVersion] = @targetFolderVersion FROM [dbo].[EmailMessages] AS em INNER JOIN OPENJSON(@batch) WITH ([Id] bigint, [Uid] bigint) AS batch ON em.[Id] = batch.[Id]";
            // Example: links {Id 8, Uid 501} and {Id 9, Uid 502} become one JSON array, and each
            // row gets its paired Uid plus the target folder and version. Ids without a row are
            // skipped, and the result counts the rows changed.
            using var db = GetConnection();
            return await db.ExecuteAsync(sql, new
            {
                targetFolderId,
                targetFolderVersion,
                batch = System.Text.Json.JsonSerializer.Serialize(messages.Select(x => new { x.Id, x.Uid }))
            }).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<bool> HasMessagesInFolderAsync(long folderId, ISessionContext sessionContext)
        {
            // Any message counts, whatever its status or folder version.
            const string sql = "SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM [dbo].[EmailMessages] WHERE [FolderId] = @folderId) THEN 1 ELSE 0 END AS bit)";
            using var db = GetConnection();
            return await db.ExecuteScalarAsync<bool>(sql, new { folderId }).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<List<long>> GetFolderMessageIdsAsync(long folderId, int limit, ISessionContext sessionContext)
        {
            // Any message of the folder qualifies, whatever its status or version. Without ORDER
            // BY, the server chooses which ids fill the limit.
            const string sql = "SELECT TOP (@limit) [Id] FROM [dbo].[EmailMessages] WHERE [FolderId] = @folderId";
            using var db = GetConnection();
            return (await db.QueryAsync<long>(sql, new { folderId, limit }).ConfigureAwait(false)).ToList();
        }

        /// <inheritdoc />
        public async Task<bool> ExistsUndeleted(long folderId, int folderVersion, ISessionContext sessionContext)
        {
            const string sql = "SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM [dbo].[EmailMessages] WHERE [FolderId] = @folderId AND [FolderVersion] = @folderVersion AND [Status] <> 3) THEN 1 ELSE 0 END AS bit)";
            using var db = GetConnection();
            return await db.ExecuteScalarAsync<bool>(sql, new { folderId, folderVersion }).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps the rows and resolves their sender accounts (which may write back FromAccount and
        /// FromAddress of stored messages).
        /// </summary>
        private static List<EmailMessage> MapMessages(IDbConnection connection, List<EmailMessageData> emailMessageDatas, bool isApi = false)
        {
            // Null or empty input gives an empty list without touching the connection.
            if (!emailMessageDatas.FastAny())
                return new List<EmailMessage>(0);

            // The resolver then works on these new objects, so its changes show up in the returned
            // list.
            var messages = emailMessageDatas.Select(x => x.MapTo(isApi)).ToList();
            EnsureFromAccountResolved(messages, connection);
            return messages;
        }

        private static string ExtractEmailAddress(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            var start = input.IndexOf('<');
            var end = input.IndexOf('>');
            // Example: "Name <addr>" gives "addr". Input without a '>' after the first '<' is used
            // whole. Quotes and outer spaces are trimmed, and an empty result becomes null.
            var raw = start >= 0 && end > start ? input.Substring(start + 1, end - start - 1) : input;
            raw = raw.Trim().Trim('"');
            return raw.ToLowerInvariantLocal() is { Length: > 0 } value ? value : null;
        }

        private static string FormatFromHeader(string name, string email)
        {
            // Example: name " Support " with email "addr" gives "Support <addr>". No email gives
            // the trimmed name or an empty string, and a blank name gives the email alone.
            if (string.IsNullOrWhiteSpace(email))
                return string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();

            var normalizedEmail = email.Trim().ToLowerInvariantLocal();
            if (string.IsNullOrWhiteSpace(name))
                return normalizedEmail;

            return string.Concat(name.Trim(), " <", normalizedEmail, ">");
        }

        /// <summary>
        /// Fills FromAddress, FromAccount and FromDisplayName of the messages that lack them from
        /// the sender address and the account (contact) with that e-mail; stored messages (Id &gt;
        /// 0) are written back once each.
        /// </summary>
        private static void EnsureFromAccountResolved(IEnumerable<EmailMessage> messages, IDbConnection connection)
        {
            if (messages == null) return;

            // Candidates: the parsed From address, then the whole From text, then FromAddress.
            var pairs = messages
                .Where(m => m != null && (m.FromAccount == null || string.IsNullOrEmpty(m.FromAddress)))
                .Select(m =>
                {
                    var candidate = m.From?.Address;
                    if (string.IsNullOrWhiteSpace(candidate))
                        candidate = m.From?.ToString();
                    if (string.IsNullOrWhiteSpace(candidate))
                        candidate = m.FromAddress;

                    var email = ExtractEmailAddress(candidate);
                    // Messages with no usable address drop out here and are left untouched.
                    return string.IsNullOrEmpty(email) ? null : new { Message = m, Email = email };
                })
                .Where(x => x != null)
                .ToList();
            if (!pairs.FastAny()) return;

            foreach (var pair in pairs)
            {
                // These in-memory fixes apply to every candidate, even when no account is found
                // for its address later.
                if (string.IsNullOrEmpty(pair.Message.FromAddress))
                {
                    pair.Message.FromAddress = pair.Email;
                }

                // Only an address already present is replaced; an empty From.Address is not filled
                // here.
                if (pair.Message.From != null && !string.IsNullOrWhiteSpace(pair.Message.From.Address))
                {
                    pair.Message.From.Address = pair.Email;
                }

                if (string.IsNullOrEmpty(pair.Message.FromDisplayName) && !string.IsNullOrWhiteSpace(pair.Message.From?.Name))
                {
                    pair.Message.FromDisplayName = pair.Message.From.Name;
                }

                // From is rebuilt from the display name and address, replacing the object changed
                // above. Example: "Support" and "addr" give "Support <addr>".
                var fromHeader = FormatFromHeader(pair.Message.FromDisplayName, pair.Email);
                if (!string.IsNullOrWhiteSpace(fromHeader))
                    pair.Message.From = new EmailMessageAddress(fromHeader);
            }

            // Messages are grouped by extracted address so that one account row updates every
            // message sent from it.
            var byEmail = pairs
                .GroupBy(x => x.Email)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Message).ToList());

            // Empty keys are dropped and duplicates removed. With nothing left, no query is run
            // and the list of accounts stays empty.
            var emails = byEmail.Keys.Select(e => (e ?? string.Empty).ToLowerInvariantLocal()).Where(e => !string.IsNullOrEmpty(e)).Distinct().ToArray();
            var accounts = emails.Length == 0
                ? new List<AccountRow>()
                : connection.Query<AccountRow>(AccountsSelectSql, new { emailsLower = emails }).ToList();

            var updates = new List<object>();
            var appliedIds = new HashSet<long>();
            foreach (var account in accounts)
            {
                // The account's own e-mail goes through the same extraction so it can be looked up
                // among the grouped keys. An account whose result matches no key exactly is
                // skipped.
                var fromAddress = ExtractEmailAddress(account.Email) ?? account.Email?.Trim().ToLowerInvariantLocal();
                if (fromAddress == null || !byEmail.TryGetValue(fromAddress, out var list))
                    continue;

                // A blank FullName gives null, and in memory the message then keeps its own
                // FromDisplayName.
                var displayName = string.IsNullOrWhiteSpace(account.FullName) ? null : account.FullName.Trim();
                foreach (var m in list)
                {
                    m.FromAccount = account.Id;
                    m.FromAddress = fromAddress;
                    m.FromDisplayName = displayName ?? m.FromDisplayName;
                    var fromHeader = FormatFromHeader(displayName, fromAddress);
                    if (!string.IsNullOrEmpty(fromHeader))
                        m.From = new EmailMessageAddress(fromHeader);
                    else if (m.From != null && !string.IsNullOrWhiteSpace(m.From.Address))
                        m.From.Address = fromAddress;
                    // appliedIds limits each stored message to one write-back. Messages with Id 0
                    // or below are changed only in memory.
                    if (m.Id > 0 && appliedIds.Add(m.Id))
                    {
                        updates.Add(new { accountId = account.Id, id = m.Id, fromAddress, fromDisplayName = displayName });
                    }
                }
            }

            // Run once per entry.
            if (updates.FastAny())
                connection.Execute(UpdateFromAccountSql, updates);
        }

        /// <summary>
        /// One grouped row of the outbox count query in GetsCounters: a folder, a read flag and how
        /// many messages share them.
        /// </summary>
        private sealed class CounterRow
        {
            public long FolderId { get; set; }
            public bool WasRead { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// A Contacts row read by AccountsSelectSql during sender resolution.
        /// </summary>
        private sealed class AccountRow
        {
            public long Id { get; set; }
            public string Email { get; set; }
            public string FullName { get; set; }
        }

        /// <summary>
        /// The single row returned by the backfill batch; its property names match the column
        /// aliases of the final SELECT.
        /// </summary>
        private sealed class WasSentBackfillBatchResult
        {
            public long LastProcessedId { get; set; }
            public int UpdatedCount { get; set; }
        }
    }
}
