/*
 * Reads and writes mail folder rows in the EmailFolders table with Dapper, and each method opens
 * and disposes its own connection, some on a caller's session context. A folder's Status decides
 * whether it is visible. Ordinary lookups return only Expanded or None rows. The deletion methods
 * mark visible folders PendingDeleting, list folders in any deleting status, and find mailboxes
 * whose deleting folders have no matching background task. Save inserts or updates by Id and keeps
 * any deleting status, so Save cannot bring back a folder marked for deletion.
 */
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using System.Data;

namespace Storage.Dal.Postgre.Impl.Emails
{
    public sealed class EmailFolderRepository : RepositoryBase, IEmailFolderRepository
    {
        private const string Select = @"SELECT ""Id"" ,""Name"" ,""Hash"",""OwnerId"",""ParentId"",""Type"",""UserEmailId"",""Status"",""UidValidity"",""UidNext"",""Path"",""Order"",""Version"" FROM public.""EmailFolders""";
        /// <summary>
        /// Status filter for folders shown to users, built once from the enum values. Lookups
        /// append it so that folders being deleted stay hidden.
        /// </summary>
        private static readonly string VisibleStatusCondition =
            $@"""Status"" IN ({(int)EmailFolderStatus.Expanded},{(int)EmailFolderStatus.None})";
        /// <summary>
        /// Matches the four statuses a folder passes through while being deleted. Save uses it to
        /// keep those statuses, and the deletion queries use it to find such folders.
        /// </summary>
        private static readonly string DeletingStatusCondition =
            $@"""Status"" IN ({(int)EmailFolderStatus.PendingDeleting},{(int)EmailFolderStatus.DeletingPending},{(int)EmailFolderStatus.DeletingProcessing},{(int)EmailFolderStatus.DeletingFailed})";

        public EmailFolderRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
        ConstsRepositories.StorageServerConnection)
        {

        }

        /// <summary>
        /// Sets the status unconditionally, unlike Save, which keeps deleting statuses, and
        /// TryChangeStatusAsync, which needs the expected current status.
        /// </summary>
        public void UpdateStatus(long id, EmailFolderStatus status)
        {
            using var conn = GetConnection();
            {
                const string sql = @"UPDATE public.""EmailFolders"" SET ""Status"" =:status  WHERE ""Id""=:Id";
                conn.Execute(sql, new { Id = id, status = (int)status }, commandType: CommandType.Text);
            }
        }
        /// <summary>
        /// Writes only UidValidity and UidNext, binding them and Id straight from the folder's
        /// properties.
        /// </summary>
        public void UpdateFetchInfo(EmailFolder folder)
        {
            using var conn = GetConnection();
            {
                const string sql = @"UPDATE public.""EmailFolders"" SET ""UidValidity"" = :UidValidity, ""UidNext"" = :UidNext WHERE ""Id"" = :Id";
                conn.Execute(sql, folder);
            }
        }
        public EmailFolder Save(EmailFolder item, ISessionContext? sessionContext = default)
        {
            ArgumentNullException.ThrowIfNull(item);

            // For an existing folder every editable column is rewritten, but the CASE keeps the
            // current Status when it is one of the deleting statuses and takes the new one
            // otherwise.
            string sql = @"UPDATE public.""EmailFolders"" SET ""Status""=CASE WHEN " + DeletingStatusCondition + @" THEN ""Status"" ELSE :Status END,""UidValidity""=:UidValidity,""UidNext""=:UidNext,""ParentId"" =:ParentId,""Hash""=:hash,""Name""=:name,""Path""=:Path,""Type""=:Type,""Order""=:Order WHERE ""Id""=:Id;";

            using var conn = GetConnection(sessionContext);
            {
                // The hash identifies a folder by owner, name and parent: owner 5, name Inbox and
                // parent 12 hash the text 5_Inbox_12, and a root folder hashes 5_Inbox. It is
                // recomputed on updates too, so renaming or moving a folder changes it.
                var newHash = item.ParentId.HasValue ? $"{item.OwnerId}_{item.Name}_{item.ParentId}".ComputeMd5String() : $"{item.OwnerId}_{item.Name}".ComputeMd5String();
                // Id 0 marks a new folder. The insert only runs when no folder with the same hash
                // exists for the mailbox in a visible state, and the existing row's Id is returned instead.
                // ExecuteScalar reads the first result, so it takes the Id from the trailing
                // SELECT.
                if (item.Id == 0)
                {
                    item.Id = conn.ExecuteScalar<long>(@" INSERT INTO public.""EmailFolders""  (""Name"",""Hash"",""OwnerId"",""ParentId"",""Type"",""UserEmailId"",""UidValidity"",""UidNext"",""Status"",""Path"",""Order"") SELECT :Name,:hash,:OwnerId,:ParentId,:Type,:UserEmailId,:UidValidity,:UidNext,:Status,:Path,:Order WHERE NOT EXISTS(SELECT ""Id"" FROM public.""EmailFolders"" AS c  WHERE c.""Hash""=:hash AND ""UserEmailId""=:UserEmailId AND " + VisibleStatusCondition + @"); SELECT ""Id"" FROM public.""EmailFolders"" AS c  WHERE c.""Hash""=:hash AND ""UserEmailId""=:UserEmailId AND " + VisibleStatusCondition, new { hash = newHash, item.Name, item.Id, Description = item.Description, item.OwnerId, item.ParentId, item.Type, item.Order, item.UserEmailId, item.UidValidity, item.UidNext, item.Status, item.Path });
                }
                else
                {
                    conn.Execute(sql, new { hash = newHash, item.Name, item.Id, Description = item.Description, item.OwnerId, item.ParentId, item.Type, item.Order, item.UserEmailId, item.UidValidity, item.UidNext, item.Status, item.Path });
                }
            }
            return item;
        }

        
        public EmailFolder GetById(long id, ISessionContext sessionContext)
        {
            // Returns null for an unknown id or for a folder that is not visible.
            string sql = Select + @" WHERE ""Id""=:id AND " + VisibleStatusCondition + @" LIMIT 1";

            using var conn = GetConnection(sessionContext);
            {
                return conn.QueryFirstOrDefault<EmailFolder>(sql, new { id });
            }
        }
        public EmailFolder? GetExists(string name, long? parentId, long? userEmailId, long userId)
        {
            // The conditions are collected and passed to SqlHelper.GetWhere with AND between them.
            // A missing parent needs IS NULL because comparing with = never matches NULL. A
            // missing userEmailId drops that filter, so a folder in any mailbox of the owner
            // matches.
            List<string> conditions = ["\"Name\"=:name"];
            conditions.Add(parentId.HasValue ? "\"ParentId\"=:parentId" : "\"ParentId\" is null");
            if (userEmailId.HasValue)
                conditions.Add("\"UserEmailId\"=:UserEmailId");
            conditions.Add("\"OwnerId\"=:userId");
            conditions.Add(VisibleStatusCondition);
            string sql = Select + " " + SqlHelper.GetWhere(conditions, " AND ") + " LIMIT 1";

            using var conn = GetConnection();
            {
                var row = conn.QueryFirstOrDefault<EmailFolder>(sql, new { parentId = parentId, name, userEmailId = userEmailId, userId });
                return row;
            }
        }
        public void Delete(long id)
        {
            using var conn = GetConnection();
            {
                // Removes the attachments of the folder's messages, then the messages, then the
                // folder itself, so dependent rows go first. Subfolders and their messages are not
                // touched.
                const string sql = @"DELETE FROM public.""EmailAttachments"" WHERE ""MessageId"" IN (SELECT ""Id"" FROM public.""EmailMessages"" WHERE ""FolderId""=:id);DELETE FROM public.""EmailMessages"" WHERE ""FolderId""=:id;DELETE FROM public.""EmailFolders"" WHERE ""Id""=:id;";
                conn.Execute(sql, new { id });
            }
        }
        
        public EmailFolder GetById(long id, long userId)
        {
            // Also checks ownership, so another user's folder id yields null just like a missing
            // one.
            string sql = Select + @" WHERE ""Id""=:id AND ""OwnerId""=:userId AND " + VisibleStatusCondition + @" LIMIT 1";
            using var conn = GetConnection();
            {
                var item = conn.QueryFirstOrDefault<EmailFolder>(sql, new { id, userId });
                return item;
            }
        }
        public List<EmailFolder> GetByUserId(long userId)
        {
            string sql = Select + @" WHERE ""OwnerId""=:userId AND " + VisibleStatusCondition;
            using var conn = GetConnection();
            {
                var item = conn.Query<EmailFolder>(sql, new { userId });
                return item.ToList();

            }
        }
        public List<EmailFolder> GetChildren(long id)
        {
            // Returns only direct, visible children. Deeper descendants need further calls.
            string sql = Select + @" WHERE ""ParentId""=:id AND " + VisibleStatusCondition;
            using var conn = GetConnection();
            {
                var item = conn.Query<EmailFolder>(sql, new { id });
                return item.ToList();
            }

        }
        public List<EmailFolder> GetByEmailId(long userEmailId, ISessionContext? sessionContext = null)
        {
            string sql = Select + @" WHERE ""UserEmailId""=:userEmailId AND " + VisibleStatusCondition;
            using var conn = GetConnection(sessionContext);
            {
                var items = conn.Query<EmailFolder>(sql, new { userEmailId });
                return items.ToList();
            }
        }
        public void SetFoldersOrder(long[] folderIds, int[] orders)
        {
            // unnest pairs the two arrays by position, so folderIds[i] gets orders[i]: ids [7, 9]
            // with orders [0, 1] give folder 7 order 0 and folder 9 order 1. The arrays are
            // expected to be the same length, and ids not in the table match nothing.
            const string sql = @"UPDATE public.""EmailFolders"" AS ef SET ""Order"" = ord.new_order
FROM unnest(@folderIds, @orders) AS ord(id, new_order)
WHERE ef.""Id"" = ord.id;";
            using var conn = GetConnection();
            {
                conn.Execute(sql, new { folderIds, orders });
            }
        }

        public async Task<bool> TryChangeStatusAsync(long folderId, EmailFolderStatus expectedStatus, EmailFolderStatus newStatus, CancellationToken cancellationToken = default)
        {
            // Compare-and-set: the row changes only if its status still equals expectedStatus, so
            // when two callers race for the same transition at most one gets true. A missing
            // folder also returns false.
            const string sql =
                @"UPDATE public.""EmailFolders"" SET ""Status"" = @NewStatus WHERE ""Id"" = @FolderId AND ""Status"" = @ExpectedStatus";

            using var conn = GetConnection();
            {
                var affected = await conn.ExecuteAsync(new CommandDefinition(sql, new
                {
                    FolderId = folderId,
                    ExpectedStatus = (int)expectedStatus,
                    NewStatus = (int)newStatus
                }, cancellationToken: cancellationToken)).ConfigureAwait(false);

                return affected > 0;
            }
        }

        public async Task<int> MarkDeletingAsync(IReadOnlyCollection<long> folderIds,ISessionContext? sessionContext,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(folderIds);
            // An empty list returns 0 without a database call.
            if (folderIds.Count == 0)
            {
                return 0;
            }

            // Only visible folders move to PendingDeleting. Folders already in a deleting status
            // are left alone and not counted, so the result is the number of folders newly marked.
            // The ids are sent as an array for ANY.
            string sql =
                @"UPDATE public.""EmailFolders"" SET ""Status"" = @PendingStatus WHERE ""Id"" = ANY(@FolderIds) AND " +
                VisibleStatusCondition;

            using var conn = GetConnection(sessionContext);
            {
                return await conn.ExecuteAsync(new CommandDefinition(sql, new
                {
                    FolderIds = folderIds.ToArray(),
                    PendingStatus = (int)EmailFolderStatus.PendingDeleting
                }, cancellationToken: cancellationToken)).ConfigureAwait(false);
            }
        }

        public async Task<List<EmailFolder>> GetDeletingFoldersAsync(long userEmailId, CancellationToken cancellationToken = default)
        {
            // Lists the mailbox's folders in any deleting status, including failed ones.
            string sql = Select + @" WHERE ""UserEmailId""=@UserEmailId AND " + DeletingStatusCondition;

            using var conn = GetConnection();
            {
                var rows = await conn.QueryAsync<EmailFolder>(new CommandDefinition(sql, new
                {
                    UserEmailId = userEmailId
                }, cancellationToken: cancellationToken)).ConfigureAwait(false);

                return rows.ToList();
            }
        }

        public async Task<List<long>> GetMailboxesWithOrphanDeletingFoldersAsync(int limit, CancellationToken cancellationToken = default)
        {
            // Returns distinct mailbox ids, lowest first and at most limit of them, that have
            // folders in a deleting status but no background task row with the given type and one
            // of the listed statuses.
            string sql = @"SELECT DISTINCT folder.""UserEmailId"" FROM public.""EmailFolders"" folder WHERE folder." + DeletingStatusCondition +
                @" AND NOT EXISTS ( SELECT 1 FROM public.""EmailBackgroundTasks"" task WHERE task.""UserEmailId"" = folder.""UserEmailId""  AND task.""Type"" = @TaskType  AND task.""Status"" = ANY(@ActiveStatuses)) ORDER BY folder.""UserEmailId"" LIMIT @Limit";

            using var conn = GetConnection();
            {
                var rows = await conn.QueryAsync<long>(new CommandDefinition(sql, new
                {
                    TaskType = 1,
                    ActiveStatuses = new[] { 1, 2, 3 },
                    Limit = limit
                }, cancellationToken: cancellationToken)).ConfigureAwait(false);

                return rows.ToList();
            }
        }

        public async Task<EmailFolder> GetByIdIncludingDeletingAsync(long id, CancellationToken cancellationToken = default)
        {
            // Has no status filter, so folders in deleting statuses are returned too. Returns null
            // when the id is unknown.
            const string sql = Select + @" WHERE ""Id""=@Id LIMIT 1";

            using var conn = GetConnection();
            {
                return await conn.QueryFirstOrDefaultAsync<EmailFolder>(new CommandDefinition(sql, new { Id = id },
                    cancellationToken: cancellationToken)).ConfigureAwait(false);
            }
        }

        public async Task<int> IncrementFolderVersionAsync(long folderId)
        {
            // The CTE locks the row with FOR UPDATE and captures its version before the update,
            // and RETURNING old.Version yields that earlier value: a folder at version 4 is left
            // at 5 and the call returns 4. When no row matches, nothing is returned and
            // ExecuteScalar gives 0.
            const string sql = @"WITH old AS (
    SELECT ""Id"", ""Version""
     FROM public.""EmailFolders""
     WHERE ""Id"" = @Id
    FOR UPDATE
)
UPDATE public.""EmailFolders"" f
SET ""Version"" = f.""Version"" + 1
FROM old
WHERE f.""Id"" = old.""Id""
RETURNING old.""Version"";";
            using var conn = GetConnection();
            {
                return await conn.ExecuteScalarAsync<int>(sql, new { Id = folderId }).ConfigureAwait(false);
            }
        }
    }
}
