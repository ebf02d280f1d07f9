using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.Files
{
    public sealed partial class DocumentDirectoryRepository
    {
        private const string DirectoryColumns = @"entity.[AuthorId],entity.[Color],entity.[Size],entity.[SourceParentId],entity.[Id],entity.[Name],entity.[Description],entity.[ParentId],entity.[Order],entity.[Type]
						  ,entity.[CustomerId],entity.[SendNotification],entity.[IconId]
						  ,entity.[OwnerId],entity.[PatternId],entity.[Timestamp],entity.[IsDeleted],entity.[Hash],entity.[HasRights]";

        /// <summary>
        /// The directories matching the request (see <see cref="Get(GetDocumentDirectory)"/>).
        /// </summary>
        public List<DocumentDirectory> GetDirectories(GetDocumentDirectory request)
        {
            return Get(request);
        }

        /// <summary>
        /// The directories with these ids (see <see cref="Get(List{long})"/>); empty for no ids.
        /// </summary>
        public List<DocumentDirectory> GetByIds(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<DocumentDirectory>(0);
            }

            return Get(ids);
        }

        /// <summary>
        /// Ids of every ancestor of the directory, nearest first.
        /// </summary>
        public ICollection<long> GetAllParents(long id)
        {
            const string sql = @"WITH parent_tree AS (
                                    SELECT [Id], [ParentId], 0 AS [Depth] FROM [dbo].[DocumentDirectories] with(nolock) WHERE [Id] = @id
                                    UNION ALL
                                    SELECT d.[Id], d.[ParentId], pt.[Depth] + 1 FROM [dbo].[DocumentDirectories] d with(nolock)
                                    INNER JOIN parent_tree pt ON d.[Id] = pt.[ParentId]
                                    WHERE pt.[Depth] < 1000)
                                 SELECT [Id] FROM parent_tree WHERE [Id] <> @id ORDER BY [Depth]
                                 OPTION (MAXRECURSION 1000)";

            using var context = GetConnection();
            return context.Query<long>(sql, new { id }).ToArray();
        }

        /// <summary>
        /// True when some ancestor of the directory (up to 64 levels) has one of the types; the walk
        /// stops at the first such ancestor.
        /// </summary>
        public bool HasParentOfType(long id, ICollection<DirectoryType> types)
        {
            if (types == null || types.Count == 0)
            {
                return false;
            }

            const string sql = @"WITH parent_tree AS (
                                    SELECT parent.[ParentId], parent.[Type], 1 AS [Depth]
                                    FROM [dbo].[DocumentDirectories] child with(nolock)
                                    INNER JOIN [dbo].[DocumentDirectories] parent with(nolock) ON parent.[Id] = child.[ParentId]
                                    WHERE child.[Id] = @id
                                    UNION ALL
                                    SELECT parent.[ParentId], parent.[Type], tree.[Depth] + 1
                                    FROM parent_tree tree
                                    INNER JOIN [dbo].[DocumentDirectories] parent with(nolock) ON parent.[Id] = tree.[ParentId]
                                    WHERE tree.[Type] NOT IN (SELECT [Id] FROM @types) AND tree.[Depth] < @maxDepth)
                                 SELECT CASE WHEN EXISTS (SELECT 1 FROM parent_tree WHERE [Type] IN (SELECT [Id] FROM @types)) THEN 1 ELSE 0 END";

            using var context = GetConnection();
            return context.ExecuteScalar<bool>(sql, new { id, types = types.ToLongIds(x => (long)(int)x), maxDepth = 64 });
        }

        /// <summary>
        /// Every directory below this one with its parent, by depth (each once, at its nearest depth),
        /// down to 1000 levels.
        /// </summary>
        public List<DirectoryParentLink> GetAllDescendants(long id)
        {
            const string sql = @"WITH tree AS (
                                    SELECT d.[Id], d.[ParentId], 1 AS [Depth] FROM [dbo].[DocumentDirectories] d with(nolock)
                                    WHERE d.[ParentId] = @id AND d.[Id] <> @id
                                    UNION ALL
                                    SELECT d.[Id], d.[ParentId], t.[Depth] + 1 FROM [dbo].[DocumentDirectories] d with(nolock)
                                    INNER JOIN tree t ON d.[ParentId] = t.[Id]
                                    WHERE t.[Depth] < 1000 AND d.[Id] <> @id),
                                 nearest AS (
                                    SELECT [Id], [ParentId], [Depth], ROW_NUMBER() OVER (PARTITION BY [Id] ORDER BY [Depth]) AS [Rank] FROM tree)
                                 SELECT [Id], [ParentId] FROM nearest WHERE [Rank] = 1 ORDER BY [Depth], [Id]
                                 OPTION (MAXRECURSION 1000)";

            using var context = GetConnection();
            return context.Query<DirectoryParentLink>(sql, new { id }).ToList();
        }

        /// <summary>
        /// Short rows of the direct children of the directories; empty for no ids.
        /// </summary>
        public List<DirectoryShortParent> GetChildren(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<DirectoryShortParent>();
            }

            const string sql = "SELECT entity.[AuthorId], entity.[Id], entity.[Name], entity.[ParentId], entity.[Type], entity.[OwnerId] FROM [dbo].[DocumentDirectories] entity with(nolock) WHERE entity.[ParentId] IN (SELECT [Id] FROM @ids)";

            using var context = GetConnection();
            return context.Query<DirectoryShortParent>(sql, new { ids = ids.ToLongIds(x => x) }).ToList();
        }

        /// <summary>
        /// Up to <paramref name="count"/> ids above <paramref name="afterId"/> of folders, roots and
        /// trashes whose size was never counted, by Id.
        /// </summary>
        public List<long> GetAllNullSize(int count, long afterId)
        {
            var sql = "SELECT TOP (@count) [Id] FROM [dbo].[DocumentDirectories] with(nolock) WHERE [Id] > @afterId AND [Size] IS NULL " +
                      $"AND [Type] IN ({(int)DirectoryType.Folder},{(int)DirectoryType.UserRoot},{(int)DirectoryType.Personal},{(int)DirectoryType.Root},{(int)DirectoryType.Trash},{(int)DirectoryType.GlobalTrash}) " +
                      "ORDER BY [Id]";

            using var context = GetConnection();
            return context.Query<long>(sql, new { count, afterId }).ToList();
        }

        /// <summary>
        /// Ids of directories that share their parent with another directory of the same name (or of
        /// that name plus " Old"), both sides of each pair.
        /// </summary>
        public List<long> GetDoubles()
        {
            const string sql = @"SELECT dd.[Id] FROM [dbo].[DocumentDirectories] d with(nolock)
                                 INNER JOIN [dbo].[DocumentDirectories] dd with(nolock) ON dd.[ParentId] = d.[ParentId] AND (d.[Name] = dd.[Name] OR d.[Name] = dd.[Name] + ' Old') AND dd.[Id] <> d.[Id]
                                 UNION
                                 SELECT d.[Id] FROM [dbo].[DocumentDirectories] d with(nolock)
                                 INNER JOIN [dbo].[DocumentDirectories] dd with(nolock) ON dd.[ParentId] = d.[ParentId] AND (d.[Name] = dd.[Name] OR d.[Name] = dd.[Name] + ' Old') AND dd.[Id] <> d.[Id]";

            using var context = GetConnection();
            return context.Query<long>(sql).ToList();
        }

        /// <summary>
        /// For each directory, the time of its oldest document or not-deleted subdirectory.
        /// </summary>
        public List<DirectoryOldestItem> GetOldestItemDates(ICollection<long> directoryIds)
        {
            if (directoryIds == null || directoryIds.Count == 0)
            {
                return new List<DirectoryOldestItem>(0);
            }

            const string sql = @"SELECT i.[DirectoryId], MIN(i.[Timestamp]) AS [OldestItemAt]
                                 FROM (
                                    SELECT doc.[DirectoryId], doc.[Timestamp] FROM [dbo].[Documents] doc with(nolock) WHERE doc.[DirectoryId] IN (SELECT [Id] FROM @ids)
                                    UNION ALL
                                    SELECT dir.[ParentId] AS [DirectoryId], dir.[Timestamp] FROM [dbo].[DocumentDirectories] dir with(nolock)
                                    WHERE dir.[ParentId] IN (SELECT [Id] FROM @ids) AND ISNULL(dir.[IsDeleted], 0) = 0) i
                                 GROUP BY i.[DirectoryId]";

            using var context = GetConnection();
            return context.Query<DirectoryOldestItem>(sql, new { ids = directoryIds.ToLongIds(x => x) }).ToList();
        }

        /// <summary>
        /// Ids of the not-deleted subdirectories of the parent last changed at or before the date.
        /// </summary>
        public List<long> GetExpiredChildIds(long parentId, DateTime expirationDate)
        {
            const string sql = "SELECT dir.[Id] FROM [dbo].[DocumentDirectories] dir with(nolock) WHERE dir.[ParentId] = @parentId AND ISNULL(dir.[IsDeleted], 0) = 0 AND dir.[Timestamp] <= @expirationDate";

            using var context = GetConnection();
            return context.Query<long>(sql, new { parentId, expirationDate }).ToList();
        }

        /// <summary>
        /// The not-deleted subdirectory of the parent with this name, ignoring case and preferring an
        /// exact match; null for an empty name or none found.
        /// </summary>
        public DocumentDirectory GetChildByName(long parentId, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var sql = $@"SELECT TOP 1 {DirectoryColumns} FROM [dbo].[DocumentDirectories] entity with(nolock)
                         WHERE entity.[ParentId] = @parentId AND LOWER(entity.[Name]) = LOWER(@name) AND ISNULL(entity.[IsDeleted], 0) = 0
                         ORDER BY CASE WHEN entity.[Name] = @name COLLATE Latin1_General_BIN2 THEN 0 ELSE 1 END, entity.[Id]";

            using var context = GetConnection();
            return context.Query<DocumentDirectory>(sql, new { parentId, name }).FirstOrDefault();
        }

        /// <summary>
        /// Sets the counted size of the directory.
        /// </summary>
        public void ChangeSize(long id, long size)
        {
            using var context = GetConnection();
            context.Execute("UPDATE [dbo].[DocumentDirectories] SET [Size] = @size WHERE [Id] = @id", new { id, size });
        }

        /// <summary>
        /// Size a copy of the directory tree would take: for every document in it, the largest of its
        /// own size, its file's size and the sum of its versions' files.
        /// </summary>
        public long GetDuplicationSize(long id)
        {
            const string sql = @"WITH tree AS (
                                    SELECT [Id], 0 AS [Depth] FROM [dbo].[DocumentDirectories] with(nolock) WHERE [Id] = @id
                                    UNION ALL
                                    SELECT child.[Id], parent.[Depth] + 1 FROM [dbo].[DocumentDirectories] child with(nolock)
                                    JOIN tree parent ON child.[ParentId] = parent.[Id]
                                    WHERE parent.[Depth] < 1000)
                                 SELECT ISNULL(SUM(sizes.[Size]), 0)
                                 FROM (SELECT DISTINCT [Id] FROM tree) t
                                 JOIN [dbo].[Documents] doc with(nolock) ON doc.[DirectoryId] = t.[Id]
                                 LEFT JOIN [dbo].[Files] f with(nolock) ON f.[Id] = doc.[FileId]
                                 OUTER APPLY (SELECT SUM(CAST(vf.[Size] AS BIGINT)) AS [Size]
                                              FROM [dbo].[DocumentVersions] v with(nolock)
                                              JOIN [dbo].[Files] vf with(nolock) ON vf.[Id] = v.[FileId]
                                              WHERE v.[DocumentId] = doc.[Id]) versions
                                 CROSS APPLY (SELECT MAX(x.[Size]) AS [Size] FROM (VALUES (CAST(ISNULL(doc.[Size], 0) AS BIGINT)), (CAST(ISNULL(f.[Size], 0) AS BIGINT)), (ISNULL(versions.[Size], 0))) x([Size])) sizes
                                 OPTION (MAXRECURSION 1000)";

            using var context = GetConnection();
            return context.ExecuteScalar<long>(sql, new { id });
        }

        /// <summary>
        /// Recounts the directory's size in KiB (its documents plus its subdirectories' sizes), stores
        /// it when it changed and returns the old and the new size; null when there is no such
        /// directory.
        /// </summary>
        public DirectorySizeRecalcResult RecalcSize(long id)
        {
            const string sql = @"DECLARE @newSize BIGINT =
                                    ISNULL((SELECT SUM(CAST(doc.[Size] AS BIGINT)) FROM [dbo].[Documents] doc with(nolock) WHERE doc.[DirectoryId] = @id), 0) / 1024
                                    + ISNULL((SELECT SUM(CAST(child.[Size] AS BIGINT)) FROM [dbo].[DocumentDirectories] child with(nolock) WHERE child.[ParentId] = @id AND child.[Id] <> @id), 0);
                                 DECLARE @old TABLE ([Id] BIGINT, [ParentId] BIGINT, [CustomerId] INT, [Name] NVARCHAR(MAX), [OldSize] BIGINT);
                                 INSERT INTO @old SELECT d.[Id], d.[ParentId], d.[CustomerId], d.[Name], d.[Size] FROM [dbo].[DocumentDirectories] d WHERE d.[Id] = @id;
                                 UPDATE [dbo].[DocumentDirectories] SET [Size] = @newSize WHERE [Id] = @id AND ([Size] IS NULL OR [Size] <> @newSize);
                                 SELECT [Id], [ParentId], [CustomerId], [Name], [OldSize], @newSize AS [NewSize] FROM @old;";

            using var context = GetConnection();
            return context.QueryFirstOrDefault<DirectorySizeRecalcResult>(sql, new { id });
        }

        /// <summary>
        /// The top directory (with no parent) above the directory, or null.
        /// </summary>
        public DocumentDirectory GetRoot(long id)
        {
            return GetRoots(new[] { id }).GetValueOrDefault(id);
        }

        /// <summary>
        /// For each directory, the top directory (with no parent) above it, found by walking the
        /// ParentId chain; a directory whose chain breaks before a top directory is left out.
        /// </summary>
        public Dictionary<long, DocumentDirectory> GetRoots(ICollection<long> ids)
        {
            var result = new Dictionary<long, DocumentDirectory>();
            if (ids == null || ids.Count == 0)
            {
                return result;
            }

            var sql = $@"WITH parents AS (
                            SELECT requested.[Id] AS [DirectoryId], d.[Id], d.[ParentId], 0 AS [Depth]
                            FROM @ids requested
                            JOIN [dbo].[DocumentDirectories] d with(nolock) ON d.[Id] = requested.[Id]
                            UNION ALL
                            SELECT child.[DirectoryId], parent.[Id], parent.[ParentId], child.[Depth] + 1
                            FROM parents child
                            JOIN [dbo].[DocumentDirectories] parent with(nolock) ON parent.[Id] = child.[ParentId]
                            WHERE child.[Depth] < 1000)
                         SELECT parents.[DirectoryId], {DirectoryColumns}
                         FROM parents
                         JOIN [dbo].[DocumentDirectories] entity with(nolock) ON entity.[Id] = parents.[Id]
                         WHERE parents.[ParentId] IS NULL
                         OPTION (MAXRECURSION 1000)";

            using var context = GetConnection();
            context.Query<long, DocumentDirectory, DocumentDirectory>(sql,
                (directoryId, root) =>
                {
                    result.TryAdd(directoryId, root);
                    return root;
                }, new { ids = ids.Distinct().ToLongIds(x => x) }, splitOn: "AuthorId");

            return result;
        }
    }
}
