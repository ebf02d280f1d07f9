/*
 * Reads and writes e-mail messages and their attachments in the EmailMessages and EmailAttachments
 * tables through Dapper, opening a new connection from GetConnection for each call. Search-style
 * reads (Get, GetIds, GetCount, GetUnreadCount) share one filter builder, GetCondition, which
 * turns a GetEmailMessageRequest into WHERE fragments plus bound parameters, so paged lists and
 * counts see the same rows. Most other lookups reuse the column list in _select and map each
 * EmailMessageData row to an EmailMessage. Saving a message inserts or updates it and writes the
 * resulting Id back onto the object. It then stamps that Id and the owner onto the message's
 * attachments before saving them.
 */
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Impl.Emails
{
    public sealed partial class EmailMessageRepository : RepositoryBase, IEmailMessageRepository
    {
        private readonly IEmailAddressBookRepository _addressBookRepository;

        /// <summary>
        /// Shared message column list. The {0} slot is filled through string.Format, with an empty
        /// string by most callers or with a TOP clause by Get(request). Callers append their own
        /// WHERE and ORDER BY, and the em alias is what the fragments from GetCondition refer to.
        /// </summary>
        private readonly string _select = "SELECT {0} em.[HasThreadAttachments],em.[MessageId],em.[IsDeleted],em.[Id] ,em.[Subject] ,em.[From],em.[FromAccount],em.[To],em.[Cc],em.[Bcc],em.[Body],em.[HtmlBody],em.[FolderId],em.[OwnerId],em.[Uid],em.[Timestamp],em.[WasSent],em.[WasRead],em.[IsDeleted],em.[Date],em.[HasAttachments],em.[Important],em.[WasReplied],em.[Size],em.[ParentId],em.[HasChildren],em.[Labels],em.[ThreadId] FROM [dbo].[EmailMessages] em WITH(nolock) ";

        /// <summary>
        /// Attachment column list with no WHERE clause; every caller appends its own filter.
        /// </summary>
        private readonly string _selectAttachments = "SELECT [Id],[Hash],[FileId],[MessageId],[OwnerId],[FileName],[MimeType],[Timestamp],[Size],[Cid]  FROM [dbo].[EmailAttachments] with(nolock)";

        public EmailMessageRepository(IEmailAddressBookRepository addressBookRepository) : base(ConstsRepositories.StorageServerConnection)
        {
            _addressBookRepository = addressBookRepository;
        }

        /// <summary>
        /// Returns every attachment row owned by the user. The id is written into the SQL text
        /// itself, so no parameters are sent.
        /// </summary>
        public List<EmailMessageAttachment> GetAttachments(long userId)
        {
            var sql = $"{_selectAttachments} WHERE [OwnerId]={userId}";
            using var db = GetConnection();
            return db.Query<EmailMessageAttachment>(sql, commandType: CommandType.Text).ToList().ToList();
        }

        public List<EmailMessageAttachment> GetAttachments(List<long> ids, ISessionContext sessionContext)
        {
            var sql = _selectAttachments + " WHERE [Id] IN (" + string.Join(",", ids) + ")";
            using var db = GetConnection();
            return db.Query<EmailMessageAttachment>(sql, commandType: CommandType.Text).ToList();
        }

        public List<long> GetIds(GetEmailMessageRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            var p = new DynamicParameters();
            var condition = GetCondition(request, out p);
          
            var sql = "SELECT em.[Id]   FROM [dbo].[EmailMessages]  em WITH(nolock) " + SqlHelper.GetWhere(condition, " AND ");

            using var db = GetConnection();
            return db.Query<long>(sql, p, commandType: CommandType.Text).ToList().ToList();
        }
        /// <summary>
        /// Removes the message row by Id; this statement does not touch EmailAttachments, which
        /// DeleteAttachments handles.
        /// </summary>
        public void Delete(long id)
        {
            var sql = "DELETE FROM [dbo].[EmailMessages] WHERE [Id] =@id";
            using var db = GetConnection();
            db.Execute(sql, new { id }, commandType: CommandType.Text);
        }
        /// <summary>
        /// Returns early on an empty array, because an empty IN () list is not valid SQL. The
        /// OwnerId condition limits the change to ids owned by ownerId, so ids belonging to someone
        /// else are left as they were.
        /// </summary>
        public void MarkAsRead(long ownerId, long[] ids, bool wasRead)
        {
            if (!ids.FastAny())
            {
                return;
            }

            var sql = "UPDATE [dbo].[EmailMessages] SET [WasRead]=@WasRead where [OwnerId]=@ownerId AND [Id] IN (" + string.Join(",", ids) + ")";
            using var db = GetConnection();
            db.Execute(sql, new { ownerId, wasRead }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Sets the read flag on every message of the owner in one folder with a single statement,
        /// whatever each message's current state.
        /// </summary>
        public void MarkFolderAsRead(long ownerId, long folderId, bool wasRead)
        {
            var sql = "UPDATE [dbo].[EmailMessages] SET [WasRead]=@WasRead where [OwnerId]=@ownerId AND [FolderId] =@folderId";
            using var db = GetConnection();
            db.Execute(sql, new { folderId, ownerId, wasRead }, commandType: CommandType.Text);
        }
        /// <summary>
        /// Inserts items whose Id is zero or less and updates the rest, one statement per message
        /// on a single shared connection. Each item is mutated: new rows get their Id assigned, and
        /// attachments get MessageId and OwnerId.
        /// </summary>
        public void Save(List<EmailMessage> items)
        {
            ArgumentNullException.ThrowIfNull(items, nameof(items));
            // The insert is skipped when a row with the same FolderId and Uid already exists, and
            // the trailing SELECT returns that pair's Id either way. Re-saving a message already
            // synced into a folder therefore yields the existing Id without overwriting its
            // content.
            var insertSql = " INSERT INTO [dbo].[EmailMessages]  ([HasThreadAttachments],[MessageId],[Size],[Subject] ,[From],[FromAccount],[To],[Cc],[Bcc],[Body],[HtmlBody],[FolderId],[OwnerId],[Uid],[WasSent],[WasRead],[Date],[HasAttachments],[Important],[Labels],[ParentId],[WasReplied],[HasChildren]) " + " SELECT @HasThreadAttachments,@MessageId,@Size,@Subject,@From,@FromAccount,@To, @Cc, @Bcc, @Body, @HtmlBody, @FolderId, @OwnerId,@Uid,@WasSent,@WasRead,@Date,@HasAttachments,@Important,@labels,@ParentId,@WasReplied,@HasChildren " + " WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[EmailMessages] AS c  WHERE c.[FolderId]=@FolderId AND c.[Uid]=@Uid);" + "SELECT [Id] FROM [dbo].[EmailMessages] AS c  WHERE c.[FolderId]=@FolderId AND c.[Uid]=@Uid";
            // The update path changes only flags, folder, Uid, labels, MessageId and ParentId.
            // Subject, bodies, addresses, Date and Size stay as stored; UpdateFull is the method
            // that writes those.
            const string updateSql = " UPDATE [dbo].[EmailMessages] SET [HasThreadAttachments]=@HasThreadAttachments,[MessageId]=@MessageId,[Labels]=@labels,[HasChildren]=@HasChildren,[WasSent]=@WasSent,[WasRead]=@WasRead,[FolderId]=@FolderId, [Important]=@Important,[Uid]=@Uid,[WasReplied]=@WasReplied,[ParentId]=@ParentId " + "  where [Id]=@Id";
            using var db = GetConnection();
            foreach (var item in items)
            {
                // List values are stored as semicolon-joined strings, and a null list becomes an
                // empty string. For example, Labels [3, 7] is stored as "3;7".
                var labels = string.Join(";", item.Labels ?? new List<long>());
                var cc = string.Join(";", item.Cc ?? new List<string>());
                var bcc = string.Join(";", item.Bcc ?? new List<string>());
                var to = string.Join(";", item.To ?? new List<string>());
                var param = new
                {
                    MessageId = item.MessageId,
                    Body = item.Body,
                    FolderId = item.FolderId,
                    Id = item.Id,
                    HtmlBody = item.HtmlBody,
                    OwnerId = item.OwnerId,
                    Subject = item.Subject,
                    ParentId = item.ParentId,
                    Uid = item.Uid,
                    WasRead = item.WasRead,
                    WasSent = item.WasSent,
                    Bcc = bcc,
                    Cc = cc,
                    To = to,
                    From = item.From?.ToString() ?? string.Empty,
                    FromAccount = item.FromAccount,
                    Date = item.Date,
                    Size = item.Size,
                    HasAttachments = item.HasAttachments,
                    Important = item.Important,
                    WasReplied = item.WasReplied,
                    IsDeleted = item.IsDeleted,
                    HasChildren = item.HasChildren,
                    HasThreadAttachments = item.HasThreadAttachments,
                    labels
                };
                if (item.Id > 0)
                {
                    db.Execute(updateSql, param, commandType: CommandType.Text);
                }
                else
                {
                    // The Id is written back onto the item so the attachment loop below and the
                    // caller both see the database Id.
                    item.Id = db.ExecuteScalar<long>(insertSql, param, commandType: CommandType.Text);
                }

                // Attachments must receive the message Id before Save(attachments) runs, because a
                // missing attachment Hash is derived from MessageId.
                if (item.Attachments.FastAny())
                {
                    item.Attachments.ForEach(x=>
                    {
                        x.MessageId = item.Id;
                        x.OwnerId = item.OwnerId;
                    });
                    Save(item.Attachments);
                }
            }
        }
        /// <summary>
        /// Inserts or updates each attachment by its Id, opening one connection per item, and
        /// writes new Ids back onto the items.
        /// </summary>
        public void Save(List<EmailMessageAttachment> items)
        {
            ArgumentNullException.ThrowIfNull(items, nameof(items));
            // Deduplicates by Hash. If any attachment row already has this hash, nothing is
            // inserted and the trailing SELECT returns the existing row's Id.
            const string insertSql = " INSERT INTO [dbo].[EmailAttachments]  ([Cid],[FileId],[MessageId],[OwnerId],[FileName],[MimeType],[Hash],[Size]) " + " SELECT @Cid,@FileId,@MessageId,@OwnerId,@FileName,@MimeType,@Hash,@Size WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[EmailAttachments] AS c  WHERE c.[Hash]=@Hash);" + "SELECT [Id] FROM [dbo].[EmailAttachments] AS c  WHERE c.[Hash]=@Hash";
            const string updateSql = " UPDATE [dbo].[EmailAttachments] SET [FileId]=@FileId,[MessageId]=@MessageId,[OwnerId]=@OwnerId,[FileName]=@FileName,[MimeType]=@MimeType,[Hash]=@Hash,[Size]=@Size " + "  WHERE [Id]=@id ";
            foreach (var item in items)
            {
                using var db = GetConnection();
                // Without a hash, one is built from the message Id and file name. For example,
                // MessageId 42 and FileName "a.pdf" give the SHA-1 of "42_a.pdf", so the same file
                // name on the same message maps to one row.
                if (string.IsNullOrEmpty(item.Hash))
                {
                    item.Hash = StringHelper.GetSha1Hash($"{item.MessageId}_{item.FileName}");
                }

                var param = new
                {
                    item.FileId,
                    item.MessageId,
                    item.Id,
                    item.OwnerId,
                    item.Hash,
                    item.FileName,
                    item.MimeType,
                    item.Cid,
                    item.Size
                };
                if (item.Id > 0)
                {
                    // Updates by Id; Cid is not among the columns changed here.
                    db.ExecuteScalar(updateSql, param, commandType: CommandType.Text);
                }
                else
                {
                    item.Id = db.ExecuteScalar<long>(insertSql, param, commandType: CommandType.Text);
                }
            }
        }

        /// <summary>
        /// Overwrites every stored column of the message identified by item.Id, including content
        /// fields that Save leaves untouched.
        /// </summary>
        public void UpdateFull(EmailMessage item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));
            // Labels are joined with commas here, and a null list becomes an empty string.
            var labels = item.Labels != null ? string.Join(',', item.Labels) : string.Empty;
            const string sql = "UPDATE [dbo].[EmailMessages]  " + "SET [Subject]=@Subject,[From]=@From,[To]=@To, [Cc]=@Cc, [Bcc]=@Bcc, [Body]=@Body,[HtmlBody]=@HtmlBody,[HasAttachments]=@HasAttachments,[IsDeleted]=@IsDeleted,[Size]=@Size,[Date]=@Date,[MessageId]=@MessageId,[Labels]=@labels, [HasChildren]=@HasChildren,[WasSent]=@WasSent,[HasThreadAttachments]=@HasThreadAttachments,[WasRead]=@WasRead,[FolderId]=@FolderId, [Important]=@Important,[Uid]=@Uid,[WasReplied]=@WasReplied,[ParentId]=@ParentId" + " where [Id]=@id;";
            var cc = string.Join(";", item.Cc ?? new List<string>());
            var bcc = string.Join(";", item.Bcc ?? new List<string>());
            var sendTo = string.Join(";", item.To ?? new List<string>());
            var my = new
            {
                MessageId = item.MessageId,
                Body = item.Body,
                FolderId = item.FolderId,
                Id = item.Id,
                HtmlBody = item.HtmlBody,
                OwnerId = item.OwnerId,
                Subject = item.Subject,
                ParentId = item.ParentId,
                Uid = item.Uid,
                WasRead = item.WasRead,
                WasSent = item.WasSent,
                Bcc = bcc,
                Cc = cc,
                To = sendTo,
                Size = item.Size,
                From = item.From?.ToString(),
                Date = item.Date,
                HasAttachments = item.HasAttachments,
                Important = item.Important,
                WasReplied = item.WasReplied,
                HasChildren = item.HasChildren,
                IsDeleted = item.IsDeleted,
                HasThreadAttachments = item.HasThreadAttachments,
                labels
            };
            using (var db = GetConnection())
            {
                db.Execute(sql, my, commandType: CommandType.Text);
            }
        }
        /// <summary>
        /// Returns an empty list before building the query when no ids are given. Otherwise rows
        /// come back in whatever order the server returns them.
        /// </summary>
        public List<EmailMessage> Get(List<long> ids, bool isApi = false, ISessionContext ctx = null)
        {
            if (!ids.Any())
            {
                return new(0);
            }

            var sql = string.Format(_select, "") + " WHERE [Id] IN (" + string.Join(",", ids) + ")";
            using var db = GetConnection();
            return db.Query<EmailMessageData>(sql, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
        }
        /// <summary>
        /// Keyset paging: returns up to size rows with Id greater than startId, in ascending Id
        /// order. For example, startId 100 and size 50 return the next 50 messages from Id 101
        /// upward, and passing the last returned Id fetches the following batch.
        /// </summary>
        public List<EmailMessage> GetAll(long? startId, int size, long? ownerId = null)
        {
            var select = string.Format(CultureInfo.InvariantCulture, _select, "");
            var sql = $"{select} WHERE em.[Id] >@startId ORDER BY em.[Id]  OFFSET {0} ROWS FETCH NEXT {size} ROWS ONLY";
            using var db = GetConnection();
            return db.Query<EmailMessageData>(sql, new { startId }, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
        }
        /// <summary>
        /// Deletes all attachment rows for the listed messages. An empty list returns early so no
        /// empty IN () list is sent.
        /// </summary>
        public void DeleteAttachments(List<long> messageIds)
        {
            if (!messageIds.Any())
            {
                return;
            }

            var sql = "DELETE FROM [dbo].[EmailAttachments] WHERE [MessageId] IN (" + string.Join(",", messageIds) + ")";
            using var db = GetConnection();
            db.Execute(sql, null, commandType: CommandType.Text);
        }

        /// <summary>
        /// Deletes only the attachment rows that match both the message and the file.
        /// </summary>
        public void DeleteAttachments(long messageId, long fileId)
        {
            var sql = "DELETE FROM [dbo].[EmailAttachments] WHERE [MessageId]=@messageId AND [FileId]=@fileId";
            using var db = GetConnection();
            db.Execute(sql, new { fileId, messageId }, commandType: CommandType.Text);
        }
        /// <summary>
        /// Collects a whole thread across all folders that belong to one mailbox
        /// (EmailFolders.UserEmailId), newest message first.
        /// </summary>
        public List<EmailMessage> GetThread(long userEmailId, string threadId, ISessionContext ctx = null)
        {
            var sql = string.Format(CultureInfo.InvariantCulture, _select, "") + " WHERE em.[FolderId] in (select [Id] from [dbo].[EmailFolders] where [UserEmailId] =@userEmailId) AND [ThreadId]=@threadId  ORDER BY  em.[Date] DESC";
            using var db = GetConnection();
            return db.Query<EmailMessageData>(sql, new { userEmailId, threadId }, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
        }
        /// <summary>
        /// Mailbox ids are written into the SQL text, while Dapper expands the threadIds list into
        /// one parameter per value. An empty thread list returns early.
        /// </summary>
        public List<EmailMessage> GetThread(List<long> userEmaildIds, List<string> threadIds)
        {
            if (!threadIds.Any())
            {
                return new List<EmailMessage>();
            }

            var select = string.Format(CultureInfo.InvariantCulture, _select, "");
            var sql = $"{select} WHERE em.[FolderId] in (select [Id] from [dbo].[EmailFolders] where [UserEmailId] IN ({string.Join(",", userEmaildIds.Select(t => $"{t}"))})) AND [ThreadId] IN @threadIds  ORDER BY  em.[Date] DESC";
            using var db = GetConnection();
            return db.Query<EmailMessageData>(sql, new { threadIds }, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
        }
        /// <summary>
        /// Same as GetThread for several threads, but scoped by folder ids instead of mailbox ids;
        /// results are ordered newest first.
        /// </summary>
        public List<EmailMessage> GetThreads(List<long> folderIds, List<string> threadIds)
        {
            if (!threadIds.Any())
            {
                return new List<EmailMessage>();
            }

            var select = string.Format(CultureInfo.InvariantCulture, _select, "");
            var sql = $"{select} WHERE em.[FolderId] IN ({string.Join(",", folderIds.Select(t => $"{t}"))}) AND [ThreadId] IN @threadIds  ORDER BY  em.[Date] DESC";
            using var db = GetConnection();
            return db.Query<EmailMessageData>(sql, new { threadIds }, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
        }

        /// <summary>
        /// Returns the ThreadId of one stored message whose MessageId is in ids and already has a
        /// thread. It returns null when ids is empty or no such message exists. TOP 1 has no ORDER
        /// BY, so when several match, the server decides which is returned.
        /// </summary>
        public string GetTreadId(List<string> ids, ISessionContext ctx = null)
        {
            if (!ids.Any())
            {
                return null;
            }

            var sql = "SELECT TOP 1 em.[ThreadId]  " +
                      "FROM [dbo].[EmailMessages] AS em" +
                      " WHERE [MessageId] IN @ids AND [ThreadId] IS NOT NULL";
            using var db = GetConnection();
            return db.Query<string>(sql, new { ids }, commandType: CommandType.Text).FirstOrDefault();
        }
        /// <summary>
        /// Loads messages in one folder by Uid; each Uid is written as a quoted literal.
        /// </summary>
        public List<EmailMessage> GetByExternalId(long folderId, List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new(0);
            }

            var uids = string.Join(",", ids.Select(x => $"'{x}'"));
            var select = string.Format(CultureInfo.InvariantCulture, _select, "");
            var sql = $"{select} WHERE [FolderId]={folderId} AND [Uid] IN ({uids}) ";
            using var db = GetConnection();
            return db.Query<EmailMessageData>(sql, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
        }
        /// <summary>
        /// Maps Uid to a short record for one folder; without ids it covers the whole folder.
        /// ToDictionary throws ArgumentException if two returned rows share a Uid.
        /// </summary>
        public Dictionary<long, ShortEmailMessage> GetExternalIds(long folderId, List<long> ids = null)
        {
            var conditions = new List<string> { $"[FolderId]={folderId}" };
            if (ids.FastAny())
            {
                var uids = string.Join(",", ids.Select(x => $"'{x}'"));
                conditions.Add("[Uid] IN (" + uids + ")");
            }

            var sql = $"SELECT [Uid],[Id] FROM [dbo].[EmailMessages] em WITH(nolock) " + SqlHelper.GetWhere(conditions, " AND ");
            using var db = GetConnection();
            return db.Query<ShortEmailMessage>(sql, commandType: CommandType.Text).ToList().ToDictionary(x => x.Uid);
        }
        /// <summary>
        /// Returns the attachment with that Id, or null when none exists.
        /// </summary>
        public EmailMessageAttachment GetEmailMessageAttachment(long id)
        {
            const string sql = "SELECT [Id],[Hash],[FileId],[MessageId],[OwnerId],[FileName],[MimeType],[Timestamp],[Size],[Cid] " + " FROM [dbo].[EmailAttachments] with(nolock)" + " WHERE [Id]=@id";
            using var db = GetConnection();
            return db.Query<EmailMessageAttachment>(sql, new { id }, commandType: CommandType.Text).ToList().FirstOrDefault();
        }
        /// <summary>
        /// Assigns one thread id to every message row carrying one of the given MessageId values,
        /// and returns the id used so callers can store it.
        /// </summary>
        public string UpdateTreadId(List<string> ids, string threadId, long ownerId)
        {
            ArgumentNullException.ThrowIfNull(ids, nameof(ids));
            // A new GUID is created on every call but is used only when threadId is null, empty or
            // whitespace.
            var guid = Guid.NewGuid();
            const string sql = " UPDATE [dbo].[EmailMessages] SET [ThreadId]=@ThreadId WHERE [MessageId]=@MessageId";
            if (string.IsNullOrWhiteSpace(threadId))
            {
                threadId = guid.ToString();
            }

            // One UPDATE per MessageId, each on its own connection. Every row with that MessageId
            // gets the thread, for example copies of one mail in several folders.
            foreach (var id in ids)
            {
                using var db = GetConnection();
                var param = new
                {
                    ThreadId = threadId,
                    MessageId = id
                };
                db.ExecuteScalar(sql, param, commandType: CommandType.Text);
            }

            return threadId;
        }

        /// <summary>
        /// Like GetByExternalId, but scoped by owner across all folders, and the Uid values are
        /// written unquoted.
        /// </summary>
        public List<EmailMessage> GetByOwnerExternalId(long ownerId, List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new(0);
            }

            var uids = string.Join(",", ids.Select(x => $"{x}"));
            var select = string.Format(CultureInfo.InvariantCulture, _select, "");
            var sql = $"{select} WHERE [OwnerId]={ownerId} AND [Uid] IN ({uids}) ";
            using var db = GetConnection();
            return db.Query<EmailMessageData>(sql, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
        }
        /// <summary>
        /// Returns the ids of all rows sharing the MessageId of row id, including row id itself. If
        /// that row's MessageId is null, or the row does not exist, the list is empty.
        /// </summary>
        public List<long> GetLinked(long id)
        {
            var conditions = new List<string> { $"em.[MessageId] IN (SELECT em2.[MessageId] FROM [dbo].[EmailMessages] em2 WITH(nolock) WHERE em2.[Id]={id} AND em2.[MessageId] IS NOT NULL)" };
            var sql = "SELECT em.[Id] FROM [dbo].[EmailMessages] em WITH(nolock) " + SqlHelper.GetWhere(conditions, " AND ");
            using var db = GetConnection();
            return db.Query<long>(sql, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Returns the first attachment with this hash, or null. Because Save(attachments) never
        /// inserts a second row with the same hash, at most one match is expected.
        /// </summary>
        public EmailMessageAttachment GetEmailMessageAttachments(string hash)
        {
            var sql = _selectAttachments + " WHERE [Hash]=@hash";
            using var db = GetConnection();
            return db.Query<EmailMessageAttachment>(sql, new { hash }, commandType: CommandType.Text).ToList().FirstOrDefault();
        }

        /// <summary>
        /// Loads all attachments for the given messages; an empty list returns early without
        /// querying.
        /// </summary>
        public List<EmailMessageAttachment> GetEmailMessageAttachments(List<long> messageIds)
        {
            if (!messageIds.Any())
            {
                return new List<EmailMessageAttachment>(0);
            }

            var sql = _selectAttachments + " WHERE [MessageId] IN (" + string.Join(",", messageIds) + ")";
            using var db = GetConnection();
            return db.Query<EmailMessageAttachment>(sql, commandType: CommandType.Text).ToList().ToList();
        }

        /// <summary>
        /// Returns, as strings, the Uid values from ids that already exist in the folder.
        /// </summary>
        public List<string> GetExists(long folderId, List<long> ids)
        {
            var uids = string.Join(",", ids.Select(x => $"'{x}'"));
            var sql = $"SELECT [Uid] FROM [dbo].[EmailMessages] em WITH(nolock) WHERE [FolderId]={folderId} AND [Uid] IN ({uids}) ";
            using var db = GetConnection();
            return db.Query<string>(sql, commandType: CommandType.Text).ToList().ToList();
        }

        /// <summary>
        /// Paged and sorted search over the filters built by GetCondition; the same request passed
        /// to GetCount gives the total for those filters.
        /// </summary>
        public List<EmailMessage> Get(GetEmailMessageRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var conditions = GetCondition(request, out var p);
            var orderBy = "[Date]";
            // Any SortMode other than Evbera sorts descending.
            var sortOrder = request.SortOrder == SortMode.Evbera ? "" : "DESC";
            var sortOrderField = request.SortOrderField?.ToLowerInvariantLocal();
            // A null or unrecognised field keeps the [Date] ordering, and "id" and "timestamp"
            // also sort by [Date]. In a two-column order the direction applies only to the last
            // column, so "[Subject],[Date] DESC" sorts Subject ascending and Date descending.
            switch (sortOrderField)
            {
                case "subject":
                    orderBy = "[Subject],[Date]";
                    break;
                case "from":
                    orderBy = "[From],[Date]";
                    break;

                case "id":
                case "timestamp":
                case "date":
                    orderBy = "[Date]";
                    break;

                case "wasread":
                    orderBy = "[WasRead],[Date]";
                    break;
            }

            var top = string.Empty;
            var offset = string.Empty;
            // The first page uses TOP instead of OFFSET. For example, Offset 0 and Size 20 give
            // TOP (20), while Offset 40 and Size 20 give OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY
            // after the ORDER BY.
            if (request.Offset == 0)
            {
                top = " TOP (" + request.Size + ")";
            }
            else
            {
                offset += $" OFFSET {request.Offset} ROWS FETCH NEXT {request.Size} ROWS ONLY";
            }

            var select = string.Format(CultureInfo.InvariantCulture, _select, top);
            var sql = $"{select} {SqlHelper.GetWhere(conditions, " AND ")} ORDER BY {orderBy} {sortOrder} {offset}";
            using var db = GetConnection();
            return db.Query<EmailMessageData>(sql, p, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
        }

        /// <summary>
        /// Turns a request into WHERE fragments on the em alias plus a DynamicParameters set that
        /// the caller must pass with the query. Text searches are bound as parameters, while id
        /// lists and Size are written into the fragment text.
        /// </summary>
        private static List<string> GetCondition(GetEmailMessageRequest request, out DynamicParameters p)
        {
            var conditions = new List<string>();
            p = new DynamicParameters();
            if (request.User != null)
            {
                p.Add("@userId", request.User.Id);
                conditions.Add("em.[OwnerId]=@userId");
            }

            if (request.FolderIds.FastAny() || (request.SearchContext != null && request.SearchContext.FolderIds.FastAny()))
            {
                // request.FolderIds wins whenever it is non-empty. Search-context folders are used
                // only when it is null or empty.
                var folderIds = request.FolderIds.FastAny() ? request.FolderIds : request.SearchContext.FolderIds;
                conditions.Add("em.[FolderId] IN (" + string.Join(",", folderIds) + ")");
            }

            // Message ids are inlined unquoted, unlike ExternalIds below, which are quoted as
            // string literals.
            if (request.Ids.FastAny())
            {
                var ids = string.Join(",", request.Ids.Select(x => x));
                var q = "em.[Id] IN (" + ids + ")";
                conditions.Add(q);
            }

            if (request.ExternalIds.FastAny())
            {
                var uids = string.Join(",", request.ExternalIds.Select(x => $"'{x}'"));
                var q = "em.[Uid] IN (" + uids + ")";
                conditions.Add(q);
            }

            var searchContext = request.SearchContext;
            if (searchContext != null)
            {
                // Only the first label is used. It is matched as a substring of the stored
                // Labels string, whatever separator joined it.
                if (searchContext.Labels.FastAny())
                {
                    p.Add("@likeLabel", $"%{searchContext.Labels.FirstOrDefault()}%");
                    conditions.Add("(em.[Labels] LIKE @likeLabel)");
                }

                if (!string.IsNullOrEmpty(searchContext.To))
                {
                    p.Add("@likeTo", "%" + searchContext.To + "%");
                    conditions.Add("(em.[To] LIKE @likeTo)");
                }

                if (!string.IsNullOrEmpty(searchContext.From))
                {
                    p.Add("@likeFrom", "%" + searchContext.From + "%");
                    conditions.Add("(em.[From] LIKE @likeFrom)");
                }

                // The Body filter searches the HtmlBody column, not the Body column.
                if (!string.IsNullOrEmpty(searchContext.Body))
                {
                    p.Add("@likeBody", "%" + searchContext.Body + "%");
                    conditions.Add("(em.[HtmlBody] LIKE @likeBody)");
                }

                if (!string.IsNullOrEmpty(searchContext.Subject))
                {
                    p.Add("@likeSubject", "%" + searchContext.Subject + "%");
                    conditions.Add("(em.[Subject] LIKE @likeSubject)");
                }
                // The free-text Query matches Subject, HtmlBody, From, To or Cc; Bcc and the Body
                // column are not searched.
                if (!string.IsNullOrEmpty(searchContext.Query))
                {
                    p.Add("@likeQuery", "%" + searchContext.Query + "%");
                    conditions.Add("(em.[Subject] LIKE @likeQuery OR em.[HtmlBody] LIKE @likeQuery OR em.[From] LIKE @likeQuery OR em.[To] LIKE @likeQuery  OR em.[Cc] LIKE @likeQuery)");
                }

                // StartDate is inclusive and EndDate is exclusive, so together they select the
                // half-open range [StartDate, EndDate).
                if (searchContext.StartDate.HasValue)
                {
                    p.Add("@startDate", searchContext.StartDate);
                    conditions.Add("em.[Date]>=@startDate");
                }
                if (searchContext.EndDate.HasValue)
                {
                    p.Add("@endDate", searchContext.EndDate);
                    conditions.Add("em.[Date]<@endDate");
                }

                if (searchContext.HasAttachments.HasValue)
                {
                    p.Add("@HasAttachments", searchContext.HasAttachments);
                    conditions.Add("em.[HasAttachments]=@HasAttachments");
                }

                if (searchContext.WasRead.HasValue)
                {
                    p.Add("@WasRead", searchContext.WasRead);
                    conditions.Add("em.[WasRead]=@WasRead");
                }
                // The operator text comes from CompareType and the size value is inlined; if the
                // operator were ">" with Size 1000, the fragment would be em.[Size]>1000.
                if (searchContext.Size.HasValue)
                {
                    var condition = searchContext.CompareType.GetConditionSing();
                    conditions.Add($"em.[Size]{condition}{searchContext.Size}");
                }
            }
            // Unless children are requested, only messages with no ParentId are matched;
            // GetChildren loads the child rows separately.
            if (!request.IncludeChildren)
            {
                conditions.Add("em.[ParentId] is null");
            }

            return conditions;
        }

        /// <summary>
        /// Counts rows matching the same filters Get(request) uses, ignoring Offset, Size and sort
        /// settings.
        /// </summary>
        public int GetCount(GetEmailMessageRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            var conditions = GetCondition(request, out var p);
            var sql = "SELECT count(*) FROM [dbo].[EmailMessages] em WITH(nolock) " + SqlHelper.GetWhere(conditions, " AND ");
            using var db = GetConnection();
            var count = db.ExecuteScalar<int>(sql, p);
            return count;
        }

        /// <summary>
        /// Adds an unread condition on top of the request filters. If the search context also asks
        /// for WasRead true, the two conditions conflict and the count is 0.
        /// </summary>
        public int GetUnreadCount(GetEmailMessageRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            var conditions = GetCondition(request, out var p);
            conditions.Add("[WasRead]=0");
            var sql = "SELECT count(*) FROM [dbo].[EmailMessages] em WITH(nolock) " + SqlHelper.GetWhere(conditions, " AND ");
            using var db = GetConnection();
            var count = db.ExecuteScalar<int>(sql, p);
            return count;
        }

        /// <summary>
        /// Children of one message for one owner, newest first.
        /// </summary>
        public List<EmailMessage> GetChildren(long id, long userId)
        {
            var select = string.Format(CultureInfo.InvariantCulture, _select, "");
            var sql = $"{select} WHERE [ParentId]={id} AND [OwnerId]={userId} ORDER BY em.[Date] DESC";
            using var db = GetConnection();
            var results = db.Query<EmailMessageData>(sql, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
            return results;
        }

        /// <summary>
        /// Children of several messages for one owner, with no ordering. An empty id list returns
        /// early.
        /// </summary>
        public List<EmailMessage> GetChildren(List<long> ids, long userId)
        {
            if (!ids.FastAny())
            {
                return new(0);
            }

            var select = string.Format(CultureInfo.InvariantCulture, _select, "");
            var sql = $"{select} WHERE [ParentId] IN ({string.Join(",", ids)}) AND [OwnerId]={userId}";
            using var db = GetConnection();
            var results = db.Query<EmailMessageData>(sql, commandType: CommandType.Text).ToList().Select(x => x.MapTo(false)).ToList();
            return results;
        }

        /// <summary>
        /// Returns the highest Uid stored in the folder.
        /// </summary>
        public long GetMaxUid(long folderId)
        {
            using var db = GetConnection();
            return db.ExecuteScalar<int>("SELECT Max([Uid]) FROM dbo.[EmailMessages] WHERE [FolderId] = @folderId", new { folderId });
        }
        /// <summary>
        /// Dapper runs the statement once per item in the list, updating only Important and WasRead
        /// on the row with each item's Id.
        /// </summary>
        public void Update(List<ShortEmailMessage> items)
        {
            using var db = GetConnection();
            db.Execute("UPDATE dbo.[EmailMessages] SET [Important] = @Important, [WasRead] = @WasRead WHERE [Id] = @Id", items);
        }
    }
}
