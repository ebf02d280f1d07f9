/*
 * Reads and writes user quotas and the usage metrics checked against them in PostgreSQL through
 * Dapper. Each method opens its own connection from the base class, runs one or a few SQL
 * statements and disposes the connection before returning. Quota rows live in UserQuotas, and
 * their links to users, roles and directories live in QuotaEntityRelations. A user's assigned
 * quota and usage counters share one UserMetrics row per user, which the upserts key on UserId.
 * Paged listing builds its WHERE and ORDER BY from caller input. Column text comes only from
 * SortFieldMap, and customer ids are inlined as invariant-formatted integers.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;

namespace Storage.Dal.Postgre.Impl.UserQuotas;

public sealed class UserQuotasRepository : RepositoryBase, IUserQuotasRepository
{
    /// <summary>
    /// Connections are taken from the provider under the ConstsRepositories.StorageServerConnection
    /// name.
    /// </summary>
    public UserQuotasRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Column list shared by the read methods; GetListAsync appends WHERE, ORDER BY and paging to
    /// it.
    /// </summary>
    private const string Select = "SELECT \"Id\", \"Name\", \"Size\", \"CustomerId\",\"IsDefault\",\"StorageId\" FROM public.\"UserQuotas\"";

    /// <summary>
    /// Counting counterpart of Select; GetListCountAsync applies the same conditions so the total
    /// matches the listed rows.
    /// </summary>
    private const string SelectCount = "SELECT count(\"Id\") FROM public.\"UserQuotas\"";

    private const string DefaultSortField = "Name";

    private const string SortDirectionEvbera = "";

    private const string SortDirectionDesc = "DESC";

    // Documents inside any of the excludeFolders, or inside their subtree, are not counted.
    private const string ExcludeFoldersCondition =
        " AND d.\"DirectoryId\" <> ALL(:excludeFolders)" +
        " AND NOT EXISTS (SELECT 1 FROM public.\"DirectoryHierarchies\" hierarchy" +
        " WHERE hierarchy.\"DirectoryId\" = d.\"DirectoryId\" AND hierarchy.\"ParentId\" = ANY(:excludeFolders))";

    /// <summary>
    /// Maps caller sort keys, matched case-insensitively, to quoted column names. Aliases share a
    /// column ("Quota" and "Name" both sort by "Name"), and "CreatedAt" sorts by "Id".
    /// </summary>
    private static readonly Dictionary<string, string> SortFieldMap = new(StringComparer.OrdinalIgnoreCase)
                                                                       {
                                                                           { "Quota", "\"Name\"" },
                                                                           { "Name", "\"Name\"" },
                                                                           { "QuotaSize", "\"Size\"" },
                                                                           { "Size", "\"Size\"" },
                                                                           { "CreatedAt", "\"Id\"" },
                                                                           { "IsDefault", "\"IsDefault\"" },
                                                                           { "Id", "\"Id\"" }
                                                                       };

    public UserQuota Add(UserQuota quota)
    {
        ArgumentNullException.ThrowIfNull(quota);
        using var connection = GetConnection();
        var query = "INSERT INTO public.\"UserQuotas\" (\"Name\",\"Size\",\"CustomerId\",\"IsDefault\",\"StorageId\") VALUES(:Name,:Size,:CustomerId,:IsDefault,:StorageId) RETURNING \"Id\"";
        // The generated key comes back through RETURNING and is written onto the passed instance,
        // which is then returned.
        quota.Id = connection.QueryFirst<long>(query, new { quota.Name, quota.Size, quota.CustomerId, quota.IsDefault, quota.StorageId }, commandType: CommandType.Text);
        return quota;
    }

    public CustomerQuotaMetrics? GetMetricsByCustomer(int customerId)
    {
        string selectSql = "SELECT \"FilesCount\",\"DocumentsCount\",\"UsedMemory\" FROM public.\"CustomerMetrics\"  WHERE \"CustomerId\" = :customerId";
        using var connection = GetConnection();
        var metrics = connection.Query<CustomerQuotaMetrics>(selectSql, new {
            customerId
        }, buffered: true)
                                .FirstOrDefault();
        if (metrics == null)
        {
            // No aggregated row yet: compute and persist it once, then answer from the fresh row.
            RecalcMetricsForCustomer(customerId);
            // Re-reads on the same connection; it can still yield null if the recalculation
            // inserted nothing.
            metrics = connection.Query<CustomerQuotaMetrics>(selectSql, new {
                customerId
            }, buffered: true)
                                .FirstOrDefault();
        }

        return metrics;
    }

    /// <summary>
    /// Пересчитывает агрегированную метрику customer-а (даже нулевую для пустого customer-а) и записывает upsert-ом.
    /// <c>UsedMemory</c> — сумма размеров документов customer-а, <c>FilesCount</c> — число различных файлов их версий.
    /// Размер документа хранится в байтах, метрика customer-а — в КиБ.
    /// </summary>
    public void RecalcMetricsForCustomer(int customerId)
    {
        var metrics = new CustomerQuotaMetrics { CustomerId = customerId };
        // Both CTEs read the same customer_docs set, and CROSS JOIN of the two single-row
        // aggregates always gives exactly one row to upsert. A customer with no documents still
        // gets zeros. Example: sizes of 3000 and 2000 bytes sum to 5000, and 5000 >> 10 gives 4,
        // so the shift truncates rather than rounds.
        string sql = @"WITH customer_docs AS (
    SELECT doc.""Id"", doc.""Size""
    FROM public.""DocumentDirectories"" dir
    JOIN public.""Documents"" doc ON doc.""DirectoryId"" = dir.""Id""
    WHERE dir.""CustomerId"" = :id
),
doc_stats AS (
    SELECT
        COUNT(*)::bigint AS ""DocumentsCount"",
        -- Размер документа хранится в байтах, метрика организации — в КиБ.
        (COALESCE(SUM(cd.""Size""), 0)::bigint >> 10) AS ""UsedMemory""
    FROM customer_docs cd
),
file_stats AS (
    SELECT COUNT(DISTINCT dv.""FileId"")::bigint AS ""FilesCount""
    FROM customer_docs cd
    JOIN public.""DocumentVersions"" dv ON dv.""DocumentId"" = cd.""Id""
)
INSERT INTO public.""CustomerMetrics"" (
    ""CustomerId"",
    ""FilesCount"",
    ""DocumentsCount"",
    ""UsedMemory"",
    ""Timestamp""
)
SELECT
    :id,
    fs.""FilesCount"",
    ds.""DocumentsCount"",
    ds.""UsedMemory"",
    timezone('utc', now())
FROM doc_stats ds
CROSS JOIN file_stats fs
ON CONFLICT (""CustomerId"")
DO UPDATE SET
    ""FilesCount""     = EXCLUDED.""FilesCount"",
    ""DocumentsCount"" = EXCLUDED.""DocumentsCount"",
    ""UsedMemory""     = EXCLUDED.""UsedMemory"",
    ""Timestamp""      = EXCLUDED.""Timestamp"";";
        using var connection = GetConnection();
        metrics.UsedMemory = connection.Execute(sql, new
        {
            id = customerId
        });
    }

    public UserMetrics SaveMetrics(UserMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        using var connection = GetConnection();
        // A positive Id is treated as an existing row. The UPDATE matches on UserId rather than
        // Id, so the Id on the object is not checked against the row it changes.
        if (metrics.Id > 0)
        {
            connection.Query("UPDATE public.\"UserMetrics\" SET \"UserId\" = :UserId, \"FilesCount\" = :FilesCount, \"DocumentsCount\" =:DocumentsCount, \"UsedMemory\"=:UsedMemory WHERE \"UserId\" = :UserId;", new {
                metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory
            });
        }
        else
        {
            // New rows get their Id from RETURNING and it is written back onto the passed object.
            metrics.Id = connection.Query<long>("INSERT INTO public.\"UserMetrics\"(\"UserId\", \"FilesCount\", \"DocumentsCount\", \"UsedMemory\") VALUES(:UserId, :FilesCount, :DocumentsCount, :UsedMemory) RETURNING \"Id\" ", new {
                metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory
            })
                                .First();
        }

        return metrics;
    }

    public UserMetrics GetDocumentMetrics(long userId, ICollection<long> excludeFolders)
    {
        var usedUserMetrics = new UserMetrics { UserId = userId };

        // The document count ignores excludeFolders; only the file count and used memory apply the
        // exclusion.
        var query = "SELECT  count(d.\"Id\")  FROM public.\"Documents\" d WHERE d.\"OwnerId\" = :userId";

        using (var connection = GetConnection())
        {
            usedUserMetrics.DocumentsCount = connection.ExecuteScalar<int>(query, new {
                userId = userId
            });
        }

        // No owned documents means no versions or files either, so the two join queries are
        // skipped and both values stay at their defaults.
        if (usedUserMetrics.DocumentsCount == 0)
        {
            return usedUserMetrics;
        }

        // Counts one row per document version joined to a file, not distinct files.
        query =
            "SELECT  count(f.\"Id\")  FROM public.\"Files\" f " +
            "JOIN public.\"DocumentVersions\" dv ON dv.\"FileId\" = f.\"Id\" " +
            "JOIN public.\"Documents\" d ON d.\"Id\" = dv.\"DocumentId\" " +
            "WHERE d.\"OwnerId\" = :userId ";

        // Null becomes an empty array, and the folder condition is appended only when there is at
        // least one folder to exclude.
        var exclude = (excludeFolders != null ? excludeFolders.ToArray() : null) ?? Array.Empty<long>();
        if (exclude.Length > 0)
        {
            query += ExcludeFoldersCondition;
        }

        // One parameter object serves both remaining queries, so they see the same userId and
        // exclusion set.
        var parameters = new { userId, excludeFolders = exclude };

        using (var connection = GetConnection())
        {
            usedUserMetrics.FilesCount = connection.ExecuteScalar<int>(query, parameters);
        }

        // Files of directories that carry their own quota are not counted towards the user's used memory.
        query =
            "SELECT  SUM(f.\"Size\") FROM public.\"Files\" f " +
            "JOIN public.\"DocumentVersions\" dv ON dv.\"FileId\" = f.\"Id\" " +
            "JOIN public.\"Documents\" d ON d.\"Id\" = dv.\"DocumentId\" " +
            "WHERE d.\"OwnerId\" = :userId " +
            $"AND NOT EXISTS ( SELECT \"Id\" FROM public.\"QuotaEntityRelations\" qer WHERE qer.\"EntityId\" = d.\"DirectoryId\" AND qer.\"EntityType\" IN ({(int)QuotaEntityType.Directory},{(int)QuotaEntityType.SharedDirectory}) LIMIT 1 )";

        if (exclude.Length > 0)
        {
            query += ExcludeFoldersCondition;
        }

        using (var connection = GetConnection())
        {
            usedUserMetrics.UsedMemory = connection.ExecuteScalar<long>(query, parameters);
        }

        return usedUserMetrics;
    }

    public long GetFilesSize(long ownerId)
    {
        // Only files with no DirectoryId count here.
        var query = "SELECT SUM(f.\"Size\") FROM public.\"Files\" f WHERE f.\"OwnerId\"=:ownerId AND f.\"DirectoryId\" IS NULL";

        using var connection = GetConnection();
        return connection.ExecuteScalar<long>(query, new {
            ownerId
        });
    }

    public void Delete(long id)
    {
        using var connection = GetConnection();
        // When the connection already carries an active transaction, none is begun or committed
        // here and null is passed to each statement, leaving commit to the owner of the active
        // transaction.
        var ownsTransaction = !(connection is PgConnectionWrapper wrapper && wrapper.HasActiveTransaction);
        using var transaction = ownsTransaction ? connection.BeginTransaction() : null;

        // FOR UPDATE locks the quota row until the transaction ends. A missing id gives null and
        // nothing is deleted, though an owned transaction is still committed.
        var lockedId = connection.QuerySingleOrDefault<long?>("SELECT \"Id\" FROM public.\"UserQuotas\" WHERE \"Id\"=@id FOR UPDATE", new { id }, transaction);
        if (lockedId.HasValue)
        {
            // Rows keyed by QuotaId are removed before the UserQuotas row. Users that pointed at
            // the quota keep their metrics rows with QuotaId cleared rather than being deleted.
            connection.Execute("DELETE FROM public.\"QuotaFileUploadPolicies\" WHERE \"QuotaId\"=@id", new { id }, transaction);
            connection.Execute("DELETE FROM public.\"QuotaFileGroups\" WHERE \"QuotaId\"=@id", new { id }, transaction);
            connection.Execute("DELETE FROM public.\"QuotaEntityRelations\" WHERE \"QuotaId\"=@id", new { id }, transaction);
            connection.Execute("DELETE FROM public.\"UserQuotas\" WHERE \"Id\"=@id", new { id }, transaction);
            connection.Execute("UPDATE public.\"UserMetrics\" SET \"QuotaId\"=NULL WHERE \"QuotaId\"=@id", new { id }, transaction);
        }

        if (ownsTransaction)
        {
            transaction?.Commit();
        }
    }

    public UserQuota? GetById(long id)
    {
        var query = Select + " WHERE \"Id\" = :id";

        using var connection = GetConnection();
        // Buffering reads all rows before the connection is disposed at the end of the method.
        return connection.Query<UserQuota>(query, new {
            id
        }, buffered: true, commandType: CommandType.Text)
                         .FirstOrDefault();
    }

    public IEnumerable<UserQuota> GetAll()
    {
        using var connection = GetConnection();
        // Buffered, so the returned sequence is fully read while the connection is still open.
        return connection.Query<UserQuota>(Select, buffered: true, commandType: CommandType.Text);
    }

    public UserQuota? GetDefaultByCustomer(int customerId)
    {
        using var connection = GetConnection();
        // If a customer has several default quotas, the one with the lowest Id is returned.
        return connection.QueryFirstOrDefault<UserQuota>(
            Select + " WHERE \"CustomerId\" = :customerId AND \"IsDefault\" = true ORDER BY \"Id\" LIMIT 1",
            new { customerId });
    }

    public IReadOnlyList<long> GetAffectedUserIds(long quotaId, int customerId, long afterUserId, int limit)
    {
        // Keyset paging: the caller passes the last Id seen as afterUserId to get the next page in
        // Id order. A customerId of 0 means every customer. A user is affected when the quota is
        // set on their metrics row, on them directly, or on one of their roles. They are also
        // affected when the quota is their customer's default and none of those three assignments
        // exists for them at all. If quotaId matches no quota, the inner JOIN yields no rows.
        var sql = @"SELECT u.""Id"" FROM public.""Users"" u
JOIN public.""UserQuotas"" q ON q.""Id"" = :quotaId
WHERE (:customerId = 0 OR u.""CustomerId"" = :customerId) AND u.""Status"" <> :deleted
AND u.""Id"" > :afterUserId AND (
    EXISTS (SELECT 1 FROM public.""UserMetrics"" m WHERE m.""UserId"" = u.""Id"" AND m.""QuotaId"" = :quotaId)
    OR EXISTS (SELECT 1 FROM public.""QuotaEntityRelations"" r
        WHERE r.""EntityType"" = :userType AND r.""EntityId"" = u.""Id"" AND r.""QuotaId"" = :quotaId)
    OR EXISTS (SELECT 1 FROM public.""RoleUserRelations"" ur
        JOIN public.""QuotaEntityRelations"" r ON r.""EntityType"" = :roleType
            AND r.""EntityId"" = ur.""RoleId"" AND r.""QuotaId"" = :quotaId
        WHERE ur.""UserId"" = u.""Id"")
    OR (q.""IsDefault"" AND q.""CustomerId"" = u.""CustomerId"" AND NOT EXISTS (SELECT 1 FROM public.""UserMetrics"" m
        WHERE m.""UserId"" = u.""Id"" AND m.""QuotaId"" IS NOT NULL)
        AND NOT EXISTS (SELECT 1 FROM public.""QuotaEntityRelations"" r
            WHERE r.""EntityType"" = :userType AND r.""EntityId"" = u.""Id"")
        AND NOT EXISTS (SELECT 1 FROM public.""RoleUserRelations"" ur
            JOIN public.""QuotaEntityRelations"" r ON r.""EntityType"" = :roleType AND r.""EntityId"" = ur.""RoleId""
            WHERE ur.""UserId"" = u.""Id""))
)
ORDER BY u.""Id"" LIMIT :limit";

        using var connection = GetConnection();
        return connection.Query<long>(
                             sql,
                             new
                             {
                                 quotaId,
                                 customerId,
                                 afterUserId,
                                 limit = Math.Clamp(limit, 1, 500),
                                 deleted = (int)UserStatus.Deleted,
                                 userType = (int)QuotaEntityType.User,
                                 roleType = (int)QuotaEntityType.Role
                             },
                             buffered: true)
                         .ToList();
    }

    public async Task<IEnumerable<UserQuota>> GetListAsync(ICollection<int> customerIds, int count, int offset, string query, string? sortBy = null, string? sortDirection = null)
    {
        // The ref call wraps query in wildcards before it is bound below, so Conditions must run
        // before the parameter object is built.
        var conditions = Conditions(customerIds, ref query);
        var orderBy = BuildOrderBy(sortBy, sortDirection);
        var sqlQuery = Select;
        if (conditions.FastAny())
        {
            sqlQuery += " WHERE " + string.Join(" AND ", conditions);
        }

        // ORDER BY must come before LIMIT and OFFSET, and its "Id" tiebreaker keeps paging stable
        // when sort values repeat.
        sqlQuery += orderBy + " LIMIT :count OFFSET :offset";

        using var connection = await GetConnectionAsync(CancellationToken.None).ConfigureAwait(false);
        return await connection.QueryAsync<UserQuota>(sqlQuery, new {
            query, offset, count
        }, commandType: CommandType.Text).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank or unknown sortBy falls back to "Name" with SortDirectionEvbera. Only "desc",
    /// trimmed and matched in any case, selects DESC. Example: sortBy " size " with "Desc" yields "
    /// ORDER BY "Size" DESC, "Id"  ".
    /// </summary>
    private static string BuildOrderBy(string? sortBy, string? sortDirection)
    {
        if (string.IsNullOrWhiteSpace(sortBy))
        {
            return BuildOrderClause(SortFieldMap[DefaultSortField], SortDirectionEvbera);
        }

        if (!SortFieldMap.TryGetValue(sortBy.Trim(), out var sortColumn))
        {
            return BuildOrderClause(SortFieldMap[DefaultSortField], SortDirectionEvbera);
        }

        var direction = SortDirectionEvbera;
        if (!string.IsNullOrWhiteSpace(sortDirection) && string.Equals(sortDirection.Trim(), "desc", StringComparison.OrdinalIgnoreCase))
        {
            direction = SortDirectionDesc;
        }

        return BuildOrderClause(sortColumn, direction);
    }

    private static string BuildOrderClause(string sortColumn, string direction)
    {
        // Sorting by "Id" needs no tiebreaker, since it is already the tiebreak column.
        if (string.Equals(sortColumn, "\"Id\"", StringComparison.Ordinal))
        {
            return $" ORDER BY {sortColumn} {direction} ";
        }

        return $" ORDER BY {sortColumn} {direction}, \"Id\"  ";
    }

    private static List<string> Conditions(ICollection<int> customerIds, ref string query)
    {
        var conditions = new List<string>();
        // Customer ids are formatted with the invariant culture and written into the SQL text, not
        // bound as parameters.
        if (customerIds.FastAny())
        {
            conditions.Add("\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")");
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            conditions.Add("\"Name\" ILIKE :query");
            // Example: "report" becomes "%report%", so ILIKE matches the text anywhere in the
            // name, ignoring case.
            query = "%" + query + "%";
        }

        return conditions;
    }

    public async Task<int> GetListCountAsync(ICollection<int> customerIds, string query)
    {
        var conditions = Conditions(customerIds, ref query);
        var sqlQuery = SelectCount;
        if (conditions.FastAny())
        {
            sqlQuery += " WHERE " + string.Join(" AND ", conditions);
        }

        using var connection = await GetConnectionAsync(CancellationToken.None).ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<int>(sqlQuery, new {
            query
        }, commandType: CommandType.Text).ConfigureAwait(false);
    }

    public UserMetrics? GetMetricsByUser(long userId)
    {
        // UserMetrics is unique per UserId (the upserts target that conflict key), so LIMIT 1
        // picks the user's single row.
        var query = "SELECT um.\"Id\", um.\"UserId\", um.\"FilesCount\", um.\"DocumentsCount\", um.\"UsedMemory\", um.\"QuotaId\"  FROM public.\"UserMetrics\" um WHERE um.\"UserId\" = :userId LIMIT 1";

        using var connection = GetConnection();
        return connection.Query<UserMetrics>(query, new {
            userId
        }, buffered: true, commandType: CommandType.Text)
                         .FirstOrDefault();
    }

    public IEnumerable<CounterContainer<long>> GetUsersCount(ICollection<long> ids, ICollection<int> customerIds)
    {
        // An empty id set returns an empty list without querying, which also avoids emitting an
        // empty IN ().
        if (!ids.FastAny())
        {
            return new List<CounterContainer<long>>();
        }

        var customerCondition = string.Empty;
        if (customerIds.FastAny())
        {
            customerCondition = "AND u.\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")";
        }

        // The customer filter and the deleted-status check sit in the JOIN condition, so metrics
        // of other customers' or deleted users are dropped. QuotaId is returned as the "Entity"
        // column, and quotas with no matching users get no row.
        string query =
            $"SELECT Count(*), \"QuotaId\" as Entity FROM public.\"UserMetrics\" as m " +
            $"JOIN public.\"Users\" u ON u.\"Id\" = m.\"UserId\" {customerCondition} AND u.\"Status\" != {(int)UserStatus.Deleted} " +
            $"WHERE \"QuotaId\" IN ({ids.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))}) GROUP BY \"QuotaId\" ";

        using var connection = GetConnection();
        return connection.Query<CounterContainer<long>>(query, buffered: true, commandType: CommandType.Text);
    }

    public void SetUserQuota(long quotaId, long userId)
    {
        using var connection = GetConnection();
        // Creates the metrics row with zeroed counters if the user has none; otherwise only
        // QuotaId changes and the existing counters are kept.
        var query = "INSERT INTO public.\"UserMetrics\"(\"UserId\", \"FilesCount\", \"DocumentsCount\",\"UsedMemory\", \"QuotaId\") VALUES(:userId,0,0,0,:quotaId) ON CONFLICT(\"UserId\") DO UPDATE SET \"QuotaId\" = :quotaId";

        connection.Query(query, new {
            userId,
            quotaId
        }, buffered: true, commandType: CommandType.Text);
    }

    public void SetUserQuotas(long quotaId, IReadOnlyCollection<long> userIds)
    {
        if (userIds.Count == 0)
        {
            return;
        }

        // unnest turns the id array into one inserted row per id. Duplicate ids would make
        // PostgreSQL reject the statement, because ON CONFLICT DO UPDATE cannot change the same
        // row twice in one command.
        var sql = @"INSERT INTO public.""UserMetrics"" (""UserId"", ""FilesCount"", ""DocumentsCount"", ""UsedMemory"", ""QuotaId"")
SELECT id, 0, 0, 0, :quotaId FROM unnest(:userIds) AS id
ON CONFLICT (""UserId"") DO UPDATE SET ""QuotaId"" = :quotaId";

        using var connection = GetConnection();
        connection.Execute(sql, new { quotaId, userIds = userIds.ToArray() });
    }

    /// <summary>
    /// Returns, per user, the storage of the user's assigned quota (taken from the user metrics
    /// or a direct quota relation), falling back to the storage of the customer's default quota.
    /// </summary>
    public IReadOnlyDictionary<long, long?> GetDirectStorageIds(IReadOnlyCollection<long> userIds)
    {
        if (userIds.Count == 0)
        {
            return new Dictionary<long, long?>();
        }

        // COALESCE lets the metrics QuotaId take precedence over a direct relation. The CASE tests
        // the quota id, not the storage, so an assigned quota with a null StorageId yields null
        // rather than the default quota's storage. Ids missing from Users are absent from the
        // result, and the unique UserId on UserMetrics keeps one row per user, so ToDictionary
        // sees no duplicate keys.
        var sql = @"SELECT u.""Id"" AS ""UserId"",
CASE WHEN COALESCE(m.""QuotaId"", direct.""QuotaId"") IS NULL
 THEN fallback.""StorageId"" ELSE q.""StorageId"" END AS ""StorageId""
FROM public.""Users"" u
LEFT JOIN public.""UserMetrics"" m ON m.""UserId"" = u.""Id""
LEFT JOIN LATERAL (SELECT r.""QuotaId"" FROM public.""QuotaEntityRelations"" r
 WHERE r.""EntityType"" = :userType AND r.""EntityId"" = u.""Id"" LIMIT 1) direct ON true
LEFT JOIN public.""UserQuotas"" q ON q.""Id"" = COALESCE(m.""QuotaId"", direct.""QuotaId"")
LEFT JOIN LATERAL (SELECT d.""StorageId"" FROM public.""UserQuotas"" d
 WHERE d.""CustomerId"" = u.""CustomerId"" AND d.""IsDefault"" = true LIMIT 1) fallback ON true
WHERE u.""Id"" = ANY(:userIds)";

        using var connection = GetConnection();
        return connection.Query<DirectStorageRow>(
                             sql,
                             new { userIds = userIds.ToArray(), userType = (int)QuotaEntityType.User },
                             buffered: true)
                         .ToDictionary(x => x.UserId, x => x.StorageId);
    }

    /// <summary>
    /// Raw row of <see cref="GetDirectStorageIds"/>.
    /// </summary>
    private sealed class DirectStorageRow
    {
        public long UserId { get; set; }

        /// <summary>
        /// Null when the user has neither an assigned quota with a storage nor a default quota with
        /// one.
        /// </summary>
        public long? StorageId { get; set; }
    }

    public UserQuota Update(UserQuota quota)
    {
        ArgumentNullException.ThrowIfNull(quota);
        using var connection = GetConnection();
        // CustomerId and IsDefault are not updated. The quota is returned as passed whether or not
        // a row matched its Id.
        var query = "UPDATE public.\"UserQuotas\" SET \"Name\" =:name, \"Size\" = :size, \"StorageId\" = :storageId WHERE \"Id\" = :id";

        connection.Query(query, new {
            quota.Name,
            quota.Size,
            quota.StorageId,
            quota.Id
        });

        return quota;
    }

    public void DeleteQuotaFromUser(long userId)
    {
        using var connection = GetConnection();
        // Keeps the metrics row and its counters; only the quota link is cleared.
        var query = "UPDATE public.\"UserMetrics\" SET \"QuotaId\" = NULL WHERE \"UserId\" = :userId";

        connection.Query(query, new {
            userId
        });
    }

    public IEnumerable<long> GetUsersWithLargeQuota(ICollection<long> userIds, long size)
    {
        if (!userIds.FastAny())
        {
            return new List<long>();
        }

        // Only users whose metrics row links to a quota strictly larger than size are returned.
        // Users without a linked quota never appear.
        string query =
            $" SELECT um.\"UserId\" FROM public.\"UserMetrics\" um " +
            $"  JOIN public.\"UserQuotas\" uq ON uq.\"Id\" = um.\"QuotaId\" " +
            $" WHERE um.\"UserId\" IN ({userIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))}) AND uq.\"Size\" > :size  ";

        using var connection = GetConnection();
        return connection.Query<long>(query, new {
            size = size
        });
    }
}
