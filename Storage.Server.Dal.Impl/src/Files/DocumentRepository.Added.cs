/*
 * Adds Dapper queries over the documents and document-versions tables; each method gets its own
 * connection from GetConnection and disposes it at the end. The reads cover paging, lookups by
 * file, name or directory, and version history. The writes set flags and preview ids or delete
 * history rows. A history row with a null RevisionId is a main version; any other row is a
 * revision whose RevisionId holds the file id of its main version. The delete methods first lock
 * the document row inside a transaction, so the document's current file stays fixed, and they
 * never delete the main row of that current file.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Impl.Files
{
    public sealed partial class DocumentRepository
    {
        /// <summary>
        /// A version is held by an open editor session when the session's last version is the
        /// version itself or one of its revisions.
        /// </summary>
        private const string VersionInEditSessionCondition =
            "EXISTS (SELECT 1 FROM [dbo].[DocumentMonitoringSessions] AS s " +
            "WHERE s.[DocumentId] = @docId AND s.[EditSaved] = 0 " +
            "AND (s.[LastVersionId] = dv.[FileId] " +
            "OR s.[LastVersionId] IN (SELECT r.[FileId] FROM [dbo].[DocumentVersions] AS r " +
            "WHERE r.[DocumentId] = @docId AND r.[RevisionId] = dv.[FileId]))) ";

        /// <summary>
        /// Maps DocumentId to Id, as the version selects in this class do, so the OUTPUT rows of
        /// every delete fill DocumentVersion in the same way.
        /// </summary>
        private const string DeletedVersionColumns = "DELETED.[DocumentId] AS [Id], DELETED.[FileId], DELETED.[ChangesFileId], DELETED.[Number], DELETED.[RevisionId]";

        public Task<IEnumerable<DocumentInfo>> GetDocuments(GetDocument request)
        {
            // Get runs synchronously, and its result is wrapped in an already completed task, so
            // no work is deferred.
            return Task.FromResult<IEnumerable<DocumentInfo>>(Get(request));
        }

        Task<long> IDocumentRepository.Count(GetDocument request)
        {
            // Inside this explicit interface implementation, the simple name Count binds to the
            // class's own Count rather than to this member, so it does not recurse; the
            // synchronous result is returned as a completed task.
            return Task.FromResult(Count(request));
        }

        public List<long> GetExpiredIds(long directoryId, DateTime expirationDate)
        {
            using var connection = GetConnection();
            // Only documents directly in the directory count, not those in subfolders. The
            // timestamp bound is inclusive, so a document stamped exactly at expirationDate counts
            // as expired; nolock reads without shared locks and may see uncommitted rows.
            return connection.Query<long>("SELECT doc.[Id] FROM [dbo].[Documents] AS doc with(nolock) WHERE doc.[DirectoryId] = @directoryId AND doc.[Timestamp] <= @expirationDate",
                new { directoryId, expirationDate }).ToList();
        }

        public DocumentInfo GetShortById(long id)
        {
            // Returns null when the list overload yields no row for the id.
            return GetShort(new List<long> { id }).FirstOrDefault();
        }

        /// <summary>
        /// One page of documents (id and owner) in id order.
        /// </summary>
        public List<DocumentInfo> GetShort(long offset, long count)
        {
            using var connection = GetConnection();
            // OFFSET/FETCH requires the ORDER BY, and ordering by id keeps pages from overlapping:
            // offset 100 with count 50 gives the 101st to the 150th document.
            return connection.Query<DocumentInfo>("SELECT doc.[Id], doc.[OwnerId] FROM [dbo].[Documents] AS doc with(nolock) ORDER BY doc.[Id] OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY",
                new { offset, count }).ToList();
        }

        public void UpdateShare(List<long> ids, bool hasShare)
        {
            // A null or empty list returns before a connection is taken. The ids are sent as a
            // table parameter, read by SELECT [Id] FROM @ids.
            if (ids == null || ids.Count == 0) return;
            using var connection = GetConnection();
            connection.Execute("UPDATE [dbo].[Documents] SET [HasShare] = @hasShare WHERE [Id] IN (SELECT [Id] FROM @ids)", new { hasShare, ids = ids.ToLongIds(x => x) });
        }

        public void MarkHasRights(List<long> ids, bool mark)
        {
            // Uses the same guard and table parameter as UpdateShare; the flag is written as
            // given, so false clears it.
            if (ids == null || ids.Count == 0) return;
            using var connection = GetConnection();
            connection.Execute("UPDATE [dbo].[Documents] SET [HasRights] = @mark WHERE [Id] IN (SELECT [Id] FROM @ids)", new { mark, ids = ids.ToLongIds(x => x) });
        }

        public void UpdatePreviewFileId(long id, long previewFileId)
        {
            using var connection = GetConnection();
            // There is no existence check: an unknown id updates zero rows and nothing is
            // reported.
            connection.Execute("UPDATE [dbo].[Documents] SET [PreviewFileId] = @previewFileId WHERE [Id] = @id", new { id, previewFileId });
        }

        /// <summary>
        /// Sets the preview from the preview link of the document's current file (none gives NULL);
        /// returns the new preview, or null when the document does not exist.
        /// </summary>
        public long? ChangePreviewFileId(long fileId, long id)
        {
            using var connection = GetConnection();
            // OUTPUT INSERTED gives one row per updated document, so a missing document yields no
            // row and FirstOrDefault returns null. A document whose current file has no preview
            // link also returns null, because the subquery sets the column to NULL.
            return connection.Query<long?>("UPDATE d SET [PreviewFileId] = (SELECT TOP 1 pfd.[PreviewFileId] FROM [dbo].[FilePreviewLinks] pfd WHERE pfd.[FileId] = d.[FileId]) " +
                                           "OUTPUT INSERTED.[PreviewFileId] FROM [dbo].[Documents] d WHERE d.[Id] = @id", new { id }).FirstOrDefault();
        }

        public bool HasFilePreview(long fileId)
        {
            using var connection = GetConnection();
            // Links whose PreviewFileId is NULL do not count; the CASE turns EXISTS into 1 or 0
            // for the bool result.
            return connection.ExecuteScalar<bool>("SELECT CASE WHEN EXISTS (SELECT 1 FROM [dbo].[FilePreviewLinks] with(nolock) WHERE [FileId] = @fileId AND [PreviewFileId] IS NOT NULL) THEN 1 ELSE 0 END",
                new { fileId });
        }

        /// <summary>
        /// Owners of the documents in the directory and in every directory below it.
        /// </summary>
        public List<long> GetOwnerIdsInSubtree(long directoryId)
        {
            using var connection = GetConnection();
            // The first branch covers the directory itself, and the second covers every directory
            // that lists it as ParentId in DirectoryHierarchies. UNION removes duplicates, so an
            // owner with documents in several places is returned once; null owners are left out.
            return connection.Query<long>("SELECT doc.[OwnerId] FROM [dbo].[Documents] doc with(nolock) WHERE doc.[DirectoryId] = @directoryId AND doc.[OwnerId] IS NOT NULL " +
                                          "UNION SELECT doc.[OwnerId] FROM [dbo].[DirectoryHierarchies] hierarchy with(nolock) " +
                                          "JOIN [dbo].[Documents] doc with(nolock) ON doc.[DirectoryId] = hierarchy.[DirectoryId] " +
                                          "WHERE hierarchy.[ParentId] = @directoryId AND doc.[OwnerId] IS NOT NULL", new { directoryId }).ToList();
        }

        /// <summary>
        /// The history versions (not revisions), newest first; the file filter applies only when
        /// given and a null count means no limit.
        /// </summary>
        public List<DocumentVersion> GetMainVersions(long docId, long? fileId, int offset, int? count)
        {
            using var connection = GetConnection();
            // A null count becomes int.MaxValue, so FETCH NEXT sets no practical limit. The FileId
            // tiebreak fixes the order of rows with equal timestamps, so pages do not overlap:
            // offset 20 with count 10 gives rows 21 to 30. CurrentFileId lets callers tell which
            // version is the document's current file.
            return connection.Query<DocumentVersion>(
                "SELECT dv.[DocumentId] AS [Id], dv.[FileId], dv.[Number], dv.[ChangesFileId], f.[Size], dv.[Timestamp] AS [Date], f.[OwnerId], d.[FileId] AS [CurrentFileId], dv.[RevisionId] " +
                "FROM [dbo].[DocumentVersions] dv INNER JOIN [dbo].[Documents] d ON d.[Id] = dv.[DocumentId] INNER JOIN [dbo].[Files] f ON f.[Id] = dv.[FileId] " +
                "WHERE dv.[DocumentId] = @docId AND dv.[RevisionId] IS NULL AND (@fileId IS NULL OR dv.[FileId] = @fileId) " +
                "ORDER BY dv.[Timestamp] DESC, dv.[FileId] DESC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY",
                new { docId, fileId, offset, count = count ?? int.MaxValue }).ToList();
        }

        public long? GetIdByNameIgnoreCase(long directoryId, string name)
        {
            // A null or empty name returns null without running a query.
            if (string.IsNullOrEmpty(name)) return null;
            using var connection = GetConnection();
            // LOWER on both sides makes the match case-insensitive, and deleted documents are
            // skipped, with a NULL IsDeleted counted as not deleted. An exact-case match wins,
            // then the lowest id: with 'Report' (id 7) and 'report' (id 3), searching 'Report'
            // gives 7 and searching 'REPORT' gives 3.
            return connection.ExecuteScalar<long?>("SELECT TOP 1 [Id] FROM [dbo].[Documents] with(nolock) WHERE [DirectoryId] = @directoryId AND LOWER([Name]) = LOWER(@name) " +
                                                   "AND ISNULL([IsDeleted], 0) = 0 ORDER BY CASE WHEN [Name] = @name COLLATE Latin1_General_CS_AS THEN 0 ELSE 1 END, [Id]",
                new { directoryId, name });
        }

        /// <summary>
        /// Any one document that uses the file as its current, original, preview or offline file or
        /// as a version.
        /// </summary>
        public long? GetDocumentIdByFileId(long fileId)
        {
            using var connection = GetConnection();
            // UNION ALL gathers every use of the file across the document columns and the
            // versions; null comes back when nothing uses the file.
            return connection.ExecuteScalar<long?>("SELECT TOP 1 [DocumentId] FROM (SELECT d.[Id] AS [DocumentId] FROM [dbo].[Documents] d " +
                                                   "WHERE d.[FileId] = @fileId OR d.[OriginalFileId] = @fileId OR d.[PreviewFileId] = @fileId OR d.[OfflineFileId] = @fileId " +
                                                   "UNION ALL SELECT dv.[DocumentId] FROM [dbo].[DocumentVersions] dv WHERE dv.[FileId] = @fileId) AS result", new { fileId });
        }

        /// <summary>
        /// For each file the document that uses it, the current file first, then original, preview,
        /// offline and version.
        /// </summary>
        public Dictionary<long, long?> GetDocumentIdsByFileIds(List<long> fileIds)
        {
            var result = new Dictionary<long, long?>();
            // Null or empty input gives an empty dictionary without running a query.
            if (fileIds == null || fileIds.Count == 0) return result;
            // Each use of a file gets a priority from 1 (current) to 5 (version), and ROW_NUMBER
            // per file keeps only the lowest. If file 5 is doc 10's current file and also a
            // version of doc 11, the two rows rank 1 and 5, so file 5 maps to doc 10. NULLs from
            // unset columns are filtered out before ranking.
            const string sql = @"SELECT t.[FileId], t.[DocumentId] FROM (
                SELECT x.[FileId], x.[DocumentId], ROW_NUMBER() OVER (PARTITION BY x.[FileId] ORDER BY x.[Priority]) AS [Row] FROM (
                    SELECT d.[FileId] AS [FileId], d.[Id] AS [DocumentId], 1 AS [Priority] FROM [dbo].[Documents] d WHERE d.[FileId] IN (SELECT [Id] FROM @fileIds)
                    UNION ALL SELECT d.[OriginalFileId], d.[Id], 2 FROM [dbo].[Documents] d WHERE d.[OriginalFileId] IN (SELECT [Id] FROM @fileIds)
                    UNION ALL SELECT d.[PreviewFileId], d.[Id], 3 FROM [dbo].[Documents] d WHERE d.[PreviewFileId] IN (SELECT [Id] FROM @fileIds)
                    UNION ALL SELECT d.[OfflineFileId], d.[Id], 4 FROM [dbo].[Documents] d WHERE d.[OfflineFileId] IN (SELECT [Id] FROM @fileIds)
                    UNION ALL SELECT dv.[FileId], dv.[DocumentId], 5 FROM [dbo].[DocumentVersions] dv WHERE dv.[FileId] IN (SELECT [Id] FROM @fileIds)
                ) x WHERE x.[FileId] IS NOT NULL) t WHERE t.[Row] = 1";
            using var connection = GetConnection();
            foreach (var row in connection.Query<(long FileId, long DocumentId)>(sql, new { fileIds = fileIds.ToLongIds(x => x) }))
            {
                // Only positive file ids are stored. A file that no document uses never appears as
                // a key, so callers find no entry rather than a null value.
                if (row.FileId > 0)
                {
                    result[row.FileId] = row.DocumentId;
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes history rows that are not the document's current file nor held by an open editor
        /// session, with their revisions and preview links.
        /// </summary>
        public ICollection<DocumentVersion> DeleteVersions(long docId, IReadOnlyCollection<long> fileIds)
        {
            // An empty extra condition adds no filter to the delete.
            return DeleteVersionsWithRevisions(docId, fileIds, string.Empty);
        }

        /// <summary>
        /// Like DeleteVersions, but named versions are kept.
        /// </summary>
        public ICollection<DocumentVersion> DeleteRotatedVersions(long docId, IReadOnlyCollection<long> fileIds)
        {
            // The trailing space matters, because the fragment is spliced in just before the next
            // AND of the delete statement.
            return DeleteVersionsWithRevisions(docId, fileIds, "AND dv.[Name] IS NULL ");
        }

        public List<DocumentVersion> GetRotationVersions(long docId)
        {
            using var connection = GetConnection();
            // Includes the current file's row and the Name column, so callers can tell named
            // versions and the current one apart. Revisions are left out, and no order is applied.
            return connection.Query<DocumentVersion>("SELECT dv.[DocumentId] AS [Id], dv.[FileId], dv.[Number], dv.[Timestamp] AS [Date], dv.[Name], d.[FileId] AS [CurrentFileId] " +
                                                     "FROM [dbo].[DocumentVersions] AS dv INNER JOIN [dbo].[Documents] AS d ON d.[Id] = dv.[DocumentId] " +
                                                     "WHERE dv.[DocumentId] = @docId AND dv.[RevisionId] IS NULL", new { docId }).ToList();
        }

        /// <summary>
        /// Documents with more than one history row, in id order after afterDocumentId.
        /// </summary>
        public IReadOnlyList<long> GetDocumentIdsWithHistory(long afterDocumentId, int batchSize)
        {
            using var connection = GetConnection();
            // Keyset paging: pass the last id of one batch as afterDocumentId for the next, and a
            // batch shorter than batchSize is the last one. Only main rows are counted, so a
            // document with one version and many revisions is not returned.
            return connection.Query<long>("SELECT TOP (@batchSize) dv.[DocumentId] FROM [dbo].[DocumentVersions] AS dv WHERE dv.[DocumentId] > @afterDocumentId AND dv.[RevisionId] IS NULL " +
                                          "GROUP BY dv.[DocumentId] HAVING COUNT(*) > 1 ORDER BY dv.[DocumentId]", new { afterDocumentId, batchSize }).ToList();
        }

        public IReadOnlyCollection<long> GetVersionsInEditSession(long docId, IReadOnlyCollection<long> fileIds)
        {
            // Null or empty input returns an empty array without running a query.
            if (fileIds == null || fileIds.Count == 0) return Array.Empty<long>();
            using var connection = GetConnection();
            // Returns the subset of fileIds that are main versions of this document held by an
            // open editor session. VersionInEditSessionCondition depends on the alias dv and the
            // @docId parameter being present.
            return connection.Query<long>("SELECT dv.[FileId] FROM [dbo].[DocumentVersions] AS dv WHERE dv.[DocumentId] = @docId AND dv.[FileId] IN (SELECT [Id] FROM @fileIds) " +
                                          "AND dv.[RevisionId] IS NULL AND " + VersionInEditSessionCondition, new { docId, fileIds = fileIds.ToLongIds(x => x) }).ToList();
        }

        /// <summary>
        /// Keeps the newest `limit` history versions (the current file first) and deletes the rest.
        /// </summary>
        public ICollection<DocumentVersion> DeleteOldVersions(long docId, int limit = 99)
        {
            using var connection = GetConnection();
            // The connection is opened explicitly because a transaction can only begin on an open
            // connection.
            connection.Open();
            using var transaction = connection.BeginTransaction();
            // Holds an update lock on the document row until the commit, so the current file that
            // the delete compares against cannot change in between.
            connection.Execute("SELECT [Id] FROM [dbo].[Documents] WITH (UPDLOCK, ROWLOCK) WHERE [Id] = @docId", new { docId }, transaction);
            // The current file is excluded here but counts as one kept version, hence OFFSET limit
            // - 1. With limit 99, the 98 newest other main rows by Number stay and the rest are
            // deleted, so 99 remain. A limit of 0 or less gives OFFSET 0 and deletes every main
            // row except the current one.
            var deleted = connection.Query<DocumentVersion>(
                "WITH old AS (SELECT dv.[FileId] FROM [dbo].[DocumentVersions] dv INNER JOIN [dbo].[Documents] d ON d.[Id] = dv.[DocumentId] " +
                "WHERE dv.[DocumentId] = @docId AND dv.[RevisionId] IS NULL AND dv.[FileId] <> d.[FileId] " +
                "ORDER BY dv.[Number] DESC OFFSET (CASE WHEN @limit > 0 THEN @limit - 1 ELSE 0 END) ROWS) " +
                "DELETE dv OUTPUT " + DeletedVersionColumns + " FROM [dbo].[DocumentVersions] dv WHERE dv.[DocumentId] = @docId AND dv.[FileId] IN (SELECT [FileId] FROM old)",
                new { docId, limit }, transaction).ToList();
            // Disposing the transaction without reaching this commit, for example after an
            // exception, rolls the delete back.
            transaction.Commit();
            return deleted;
        }

        private ICollection<DocumentVersion> DeleteVersionsWithRevisions(long docId, IReadOnlyCollection<long> fileIds, string extraCondition)
        {
            // Empty input returns an empty list without opening a connection or a transaction.
            if (fileIds == null || fileIds.Count == 0) return new List<DocumentVersion>(0);
            using var connection = GetConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            // The row lock keeps the document's current file fixed until the commit.
            connection.Execute("SELECT [Id] FROM [dbo].[Documents] WITH (UPDLOCK, ROWLOCK) WHERE [Id] = @docId", new { docId }, transaction);
            // extraCondition must start with AND and end with a space, because it sits between two
            // AND clauses. The current file's row and rows held by an open editor session are
            // never deleted. A requested id that is not a main version of this document is
            // ignored.
            var deleted = connection.Query<DocumentVersion>(
                "DELETE dv OUTPUT " + DeletedVersionColumns + " FROM [dbo].[DocumentVersions] AS dv INNER JOIN [dbo].[Documents] AS doc ON doc.[Id] = dv.[DocumentId] " +
                "WHERE dv.[DocumentId] = @docId AND dv.[FileId] IN (SELECT [Id] FROM @fileIds) AND dv.[RevisionId] IS NULL " + extraCondition +
                "AND dv.[FileId] <> doc.[FileId] AND NOT " + VersionInEditSessionCondition,
                new { docId, fileIds = fileIds.ToLongIds(x => x) }, transaction).ToList();
            // When nothing was deleted, there are no revisions or links to remove, so the
            // transaction simply commits.
            if (deleted.Count > 0)
            {
                // Revisions point at their main version through RevisionId, which holds that
                // version's file id, so the deleted file ids are enough to find them.
                var deletedIds = deleted.Select(x => x.FileId).ToList();
                deleted.AddRange(connection.Query<DocumentVersion>(
                    "DELETE dv OUTPUT " + DeletedVersionColumns + " FROM [dbo].[DocumentVersions] AS dv WHERE dv.[DocumentId] = @docId AND dv.[RevisionId] IN (SELECT [Id] FROM @deletedIds)",
                    new { docId, deletedIds = deletedIds.ToLongIds(x => x) }, transaction));
                // The list is built from the full deleted list, so the preview links of removed
                // revisions go as well, not just those of the main versions.
                connection.Execute("DELETE FROM [dbo].[FilePreviewLinks] WHERE [FileId] IN (SELECT [Id] FROM @fileIds)",
                    new { fileIds = deleted.Select(x => x.FileId).ToLongIds(x => x) }, transaction);
            }
            transaction.Commit();
            // Returns the main versions first, then their revisions, all mapped through
            // DeletedVersionColumns.
            return deleted;
        }
    }
}
