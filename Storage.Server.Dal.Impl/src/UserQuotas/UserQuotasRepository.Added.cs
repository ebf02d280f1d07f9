using System.Globalization;

namespace Storage.Server.Dal.Impl.UserQuotas;

using Contracts.Helpers;
using Contracts.Models;
using Dal.UserQuotas.Entities;

using Dapper;

using Storage.Server.Contracts;

public sealed partial class UserQuotasRepository
{
    private const string SelectQuota = "SELECT [Id], [Name], [Size], [CustomerId], [IsDefault], [StorageId] FROM [dbo].[UserQuotas] with(nolock)";

    /// <summary>
    /// Columns the quota list may be sorted by, by the names callers send.
    /// </summary>
    private static readonly Dictionary<string, string> SortFieldMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Quota", "[Name]" },
        { "Name", "[Name]" },
        { "QuotaSize", "[Size]" },
        { "Size", "[Size]" },
        { "CreatedAt", "[Id]" },
        { "IsDefault", "[IsDefault]" },
        { "Id", "[Id]" }
    };

    /// <summary>
    /// The first default quota of the customer, or null.
    /// </summary>
    public UserQuota GetDefaultByCustomer(int customerId)
    {
        using var connection = GetConnection();
        return connection.QueryFirstOrDefault<UserQuota>(SelectQuota + " WHERE [CustomerId] = @customerId AND [IsDefault] = 1 ORDER BY [Id]", new { customerId });
    }

    /// <summary>
    /// Up to <paramref name="limit"/> (1 to 500) ids above <paramref name="afterUserId"/> of the
    /// customer's (0: any customer's) users that are not deleted and that the quota applies to: set
    /// on the user, related to the user or to one of the user's roles, or, for a default quota,
    /// users with no quota of their own.
    /// </summary>
    public IReadOnlyList<long> GetAffectedUserIds(long quotaId, int customerId, long afterUserId, int limit)
    {
        const string sql = @"SELECT TOP (@limit) u.[Id] FROM [dbo].[Users] u with(nolock)
JOIN [dbo].[UserQuotas] q with(nolock) ON q.[Id] = @quotaId
WHERE (@customerId = 0 OR u.[CustomerId] = @customerId) AND u.[Status] <> @deleted
AND u.[Id] > @afterUserId AND (
    EXISTS (SELECT 1 FROM [dbo].[UserMetrics] m WHERE m.[UserId] = u.[Id] AND m.[QuotaId] = @quotaId)
    OR EXISTS (SELECT 1 FROM [dbo].[QuotaEntityRelations] r
        WHERE r.[EntityType] = @userType AND r.[EntityId] = u.[Id] AND r.[QuotaId] = @quotaId)
    OR EXISTS (SELECT 1 FROM [dbo].[RoleUserRelations] ur
        JOIN [dbo].[QuotaEntityRelations] r ON r.[EntityType] = @roleType AND r.[EntityId] = ur.[RoleId] AND r.[QuotaId] = @quotaId
        WHERE ur.[UserId] = u.[Id])
    OR (q.[IsDefault] = 1 AND NOT EXISTS (SELECT 1 FROM [dbo].[UserMetrics] m WHERE m.[UserId] = u.[Id] AND m.[QuotaId] IS NOT NULL)
        AND NOT EXISTS (SELECT 1 FROM [dbo].[QuotaEntityRelations] r WHERE r.[EntityType] = @userType AND r.[EntityId] = u.[Id])
        AND NOT EXISTS (SELECT 1 FROM [dbo].[RoleUserRelations] ur
            JOIN [dbo].[QuotaEntityRelations] r ON r.[EntityType] = @roleType AND r.[EntityId] = ur.[RoleId]
            WHERE ur.[UserId] = u.[Id]))
)
ORDER BY u.[Id]";

        using var connection = GetConnection();
        return connection.Query<long>(sql, new
        {
            quotaId,
            customerId,
            afterUserId,
            limit = Math.Clamp(limit, 1, 500),
            deleted = (int)UserStatus.Deleted,
            userType = (int)EntityTypes.User,
            roleType = (int)EntityTypes.Role
        }).ToList();
    }

    /// <summary>
    /// One page of the quotas of the customers (all when none given) whose name contains
    /// <paramref name="query"/>, sorted by a known field (by name otherwise), then by Id.
    /// </summary>
    public async Task<IEnumerable<UserQuota>> GetListAsync(ICollection<int> customerIds, int count, int offset, string query, string sortBy = null, string sortDirection = null)
    {
        var conditions = ListConditions(customerIds, query);
        var sql = SelectQuota + SqlHelper.GetWhere(conditions, " AND ") + BuildOrderBy(sortBy, sortDirection) +
                  " OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";

        using var connection = GetConnection();
        return await connection.QueryAsync<UserQuota>(sql, new { query, offset, count }).ConfigureAwait(false);
    }

    /// <summary>
    /// Number of the quotas <see cref="GetListAsync"/> pages over.
    /// </summary>
    public async Task<int> GetListCountAsync(ICollection<int> customerIds, string query)
    {
        var sql = "SELECT COUNT([Id]) FROM [dbo].[UserQuotas] with(nolock)" + SqlHelper.GetWhere(ListConditions(customerIds, query), " AND ");

        using var connection = GetConnection();
        return await connection.ExecuteScalarAsync<int>(sql, new { query }).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the quota on every user, adding a metrics row for a user who has none.
    /// </summary>
    public void SetUserQuotas(long quotaId, IReadOnlyCollection<long> userIds)
    {
        if (userIds == null || userIds.Count == 0)
        {
            return;
        }

        const string sql = @"UPDATE m SET m.[QuotaId] = @quotaId FROM [dbo].[UserMetrics] m WHERE m.[UserId] IN (SELECT [Id] FROM @userIds);
                             INSERT INTO [dbo].[UserMetrics] ([UserId], [FilesCount], [DocumentsCount], [UsedMemory], [QuotaId])
                             SELECT ids.[Id], 0, 0, 0, @quotaId FROM @userIds ids
                             WHERE NOT EXISTS (SELECT 1 FROM [dbo].[UserMetrics] m WHERE m.[UserId] = ids.[Id]);";

        using var connection = GetConnection();
        connection.Execute(sql, new { quotaId, userIds = userIds.Distinct().ToLongIds(x => x) });
    }

    /// <summary>
    /// Storage of each user: that of the user's own quota (set on the user or related to him), or,
    /// without one, that of the customer's default quota.
    /// </summary>
    public IReadOnlyDictionary<long, long?> GetDirectStorageIds(IReadOnlyCollection<long> userIds)
    {
        if (userIds == null || userIds.Count == 0)
        {
            return new Dictionary<long, long?>();
        }

        const string sql = @"SELECT u.[Id] AS [UserId],
CASE WHEN COALESCE(m.[QuotaId], direct.[QuotaId]) IS NULL THEN fallback.[StorageId] ELSE q.[StorageId] END AS [StorageId]
FROM [dbo].[Users] u with(nolock)
LEFT JOIN [dbo].[UserMetrics] m with(nolock) ON m.[UserId] = u.[Id]
OUTER APPLY (SELECT TOP 1 r.[QuotaId] FROM [dbo].[QuotaEntityRelations] r with(nolock)
             WHERE r.[EntityType] = @userType AND r.[EntityId] = u.[Id]) direct
LEFT JOIN [dbo].[UserQuotas] q with(nolock) ON q.[Id] = COALESCE(m.[QuotaId], direct.[QuotaId])
OUTER APPLY (SELECT TOP 1 d.[StorageId] FROM [dbo].[UserQuotas] d with(nolock)
             WHERE d.[CustomerId] = u.[CustomerId] AND d.[IsDefault] = 1) fallback
WHERE u.[Id] IN (SELECT [Id] FROM @userIds)";

        using var connection = GetConnection();
        return connection.Query<DirectStorageRow>(sql, new { userIds = userIds.Distinct().ToLongIds(x => x), userType = (int)EntityTypes.User })
            .ToDictionary(x => x.UserId, x => x.StorageId);
    }

    /// <summary>
    /// Recounts the customer's documents, their files and their size (in KiB) into the customer's
    /// metrics row, adding the row when there is none.
    /// </summary>
    public void RecalcMetricsForCustomer(int customerId)
    {
        const string sql = @"DECLARE @documentsCount BIGINT, @usedMemory BIGINT, @filesCount BIGINT;
SELECT @documentsCount = COUNT(*), @usedMemory = COALESCE(SUM(CAST(doc.[Size] AS BIGINT)), 0) / 1024
FROM [dbo].[DocumentDirectories] dir with(nolock)
JOIN [dbo].[Documents] doc with(nolock) ON doc.[DirectoryId] = dir.[Id]
WHERE dir.[CustomerId] = @id;
SELECT @filesCount = COUNT(DISTINCT dv.[FileId])
FROM [dbo].[DocumentDirectories] dir with(nolock)
JOIN [dbo].[Documents] doc with(nolock) ON doc.[DirectoryId] = dir.[Id]
JOIN [dbo].[DocumentVersions] dv with(nolock) ON dv.[DocumentId] = doc.[Id]
WHERE dir.[CustomerId] = @id;
UPDATE [dbo].[CustomerMetrics] SET [FilesCount] = @filesCount, [DocumentsCount] = @documentsCount, [UsedMemory] = @usedMemory, [Timestamp] = GETUTCDATE()
WHERE [CustomerId] = @id;
IF @@ROWCOUNT = 0
    INSERT INTO [dbo].[CustomerMetrics] ([CustomerId], [FilesCount], [DocumentsCount], [UsedMemory], [Timestamp])
    VALUES (@id, @filesCount, @documentsCount, @usedMemory, GETUTCDATE());";

        using var connection = GetConnection();
        connection.Execute(sql, new { id = customerId });
    }

    /// <summary>
    /// Size of the owner's files that lie in no directory; 0 when there are none.
    /// </summary>
    public long GetFilesSize(long ownerId)
    {
        const string sql = "SELECT COALESCE(SUM(f.[Size]), 0) FROM [dbo].[Files] f with(nolock) WHERE f.[OwnerId] = @ownerId AND f.[DirectoryId] IS NULL";

        using var connection = GetConnection();
        return connection.ExecuteScalar<long>(sql, new { ownerId });
    }

    /// <summary>
    /// Which of the users have a quota larger than <paramref name="size"/>.
    /// </summary>
    public IEnumerable<long> GetUsersWithLargeQuota(ICollection<long> userIds, long size)
    {
        if (!userIds.FastAny())
        {
            return new List<long>();
        }

        const string sql = @"SELECT um.[UserId] FROM [dbo].[UserMetrics] um with(nolock)
                             JOIN [dbo].[UserQuotas] uq with(nolock) ON uq.[Id] = um.[QuotaId]
                             WHERE um.[UserId] IN (SELECT [Id] FROM @userIds) AND uq.[Size] > @size";

        using var connection = GetConnection();
        return connection.Query<long>(sql, new { userIds = userIds.ToLongIds(x => x), size });
    }

    private static List<string> ListConditions(ICollection<int> customerIds, string query)
    {
        var conditions = new List<string>();
        if (customerIds.FastAny())
        {
            conditions.Add("[CustomerId] IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")");
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            conditions.Add("[Name] LIKE '%' + @query + '%'");
        }

        return conditions;
    }

    /// <summary>
    /// ORDER BY for a known sort field (name otherwise), descending only for "desc", then by Id.
    /// </summary>
    private static string BuildOrderBy(string sortBy, string sortDirection)
    {
        if (string.IsNullOrWhiteSpace(sortBy) || !SortFieldMap.TryGetValue(sortBy.Trim(), out var sortColumn))
        {
            sortColumn = SortFieldMap["Name"];
        }

        var descending = !string.IsNullOrWhiteSpace(sortDirection) && string.Equals(sortDirection.Trim(), "desc", StringComparison.OrdinalIgnoreCase);
        var direction = descending ? " DESC" : string.Empty;

        return sortColumn == "[Id]"
            ? $" ORDER BY [Id]{direction}"
            : $" ORDER BY {sortColumn}{direction}, [Id]";
    }

    private sealed class DirectStorageRow
    {
        public long UserId { get; set; }

        public long? StorageId { get; set; }
    }
}
