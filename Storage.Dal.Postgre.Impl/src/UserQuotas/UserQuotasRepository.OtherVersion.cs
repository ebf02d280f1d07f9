/*
 * Stores user quotas and per-user usage metrics in PostgreSQL, and computes usage figures from
 * documents, files and directories. A user's quota assignment is kept in UserMetrics.QuotaId. It
 * is set by an upsert keyed on UserId, and cleared either per user or when the quota is deleted.
 * Paged listing and counting share one condition builder, so a page and its total filter the same
 * rows. Sort input goes through a fixed column map, falling back to Name. Each method opens and
 * disposes its own connection, and GetDocumentMetrics opens up to three in turn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Storage.Server.Dal.ComplexFilters;
using System.Globalization;

namespace Storage.Dal.Postgre.Impl.UserQuotas
{
    /// <summary>
    /// Implement interface of repository <see cref="IUserQuotasRepository"/>
    /// for work with user quotas.
    /// </summary>
    public sealed class UserQuotasRepository : RepositoryBase, IUserQuotasRepository
    {
        /// <summary>
        /// Select is the base query for GetAll and GetListAsync; SelectCount is the base for
        /// GetListCountAsync. WHERE and ORDER BY text is appended after them.
        /// </summary>
        private const string Select = "SELECT \"Id\", \"Name\", \"Size\", \"CustomerId\",\"IsDefault\" FROM public.\"UserQuotas\"";
        private const string SelectCount = "SELECT count(\"Id\") FROM public.\"UserQuotas\"";

        /// <summary>
        /// DefaultSortField must remain a key of SortFieldMap, because BuildOrderBy indexes the map
        /// with it directly and a missing key would throw.
        /// </summary>
        private const string DefaultSortField = "Name";
        private const string SortDirectionEvbera = "EVBERA";
        private const string SortDirectionDesc = "DESC";

        /// <summary>
        /// Maps caller-facing sort names, ignoring case, to quoted column names. Only these values
        /// ever reach ORDER BY. Several names share a column, and CreatedAt sorts by Id.
        /// </summary>
        private static readonly Dictionary<string, string> SortFieldMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Quota", "\"Name\"" },
            { "Name", "\"Name\"" },
            { "QuotaSize", "\"Size\"" },
            { "Size", "\"Size\"" },
            { "CreatedAt", "\"Id\"" },
            { "IsDefault", "\"IsDefault\"" },
            { "Id", "\"Id\"" },
        };

        /// <inheritdoc />
        public UserQuotasRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <inheritdoc />
        public UserQuota Add(UserQuota quota)
        {
            // The Id from RETURNING is written onto the caller's own instance, which is then
            // returned.
            ArgumentNullException.ThrowIfNull(quota, nameof(quota));
            using (var db = this.GetConnection())
            {
                quota.Id = db.QueryFirst<long>(
                    @"INSERT INTO public.""UserQuotas"" (""Name"",""Size"",""CustomerId"",""IsDefault"") VALUES(:Name,:Size,:CustomerId,:IsDefault) RETURNING ""Id""",
                    new { quota.Name, quota.Size, quota.CustomerId, quota.IsDefault },
                    commandType: CommandType.Text);
                return quota;
            }
        }

        /// <inheritdoc />
        public CustomerQuotaMetrics GetMetricsByCustomer(int customerId)
        {
            // UsedMemory here is the sum of directory Size values for the customer. Directories
            // with a null Size are left out.
            var metrics = new CustomerQuotaMetrics();
            metrics.CustomerId = customerId;
            var sql = @"SELECT SUM(""Size"") FROM public.""DocumentDirectories"" 
            WHERE ""CustomerId"" = :customerId AND ""Size"" IS NOT NULL";
            using (var db = this.GetConnection())
            {
                metrics.UsedMemory = db.ExecuteScalar<long>(sql, new { customerId });
                return metrics;
            }
        }

        /// <inheritdoc />
        public UserMetrics SaveMetrics(UserMetrics metrics)
        {
            ArgumentNullException.ThrowIfNull(metrics, nameof(metrics));
            using (var db = this.GetConnection())
            {
                // Id greater than zero selects the update path. That path matches the row by
                // UserId and rewrites the three counters; it leaves Id and QuotaId untouched.
                if (metrics.Id > 0)
                {
                    db.Query(@"UPDATE public.""UserMetrics"" SET ""UserId"" = :UserId, ""FilesCount"" = :FilesCount, ""DocumentsCount"" =:DocumentsCount, ""UsedMemory""=:UsedMemory WHERE ""UserId"" = :UserId;",
                    new { metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory },
                    commandType: CommandType.Text,
                    buffered: true);
                }
                else
                {
                    // The insert path leaves QuotaId unset and stores the generated Id back on
                    // metrics.
                    metrics.Id = db.Query<long>(
                @"INSERT INTO public.""UserMetrics""(""UserId"", ""FilesCount"", ""DocumentsCount"", ""UsedMemory"") VALUES(:UserId, :FilesCount, :DocumentsCount, :UsedMemory) RETURNING ""Id"" ",
                        new { metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory },
                        commandType: CommandType.Text,
                        buffered: true).First();
                }
                return metrics;
            }
        }

        /// <inheritdoc />
        public UserMetrics GetDocumentMetrics(long userId, ICollection<long> excludeFolders)
        {
            // Runs up to three queries in sequence. If the document count is zero, it returns at
            // once and FilesCount and UsedMemory keep their defaults.
            UserMetrics metrics = new UserMetrics { UserId = userId };

            // The document count covers every document of the owner; excludeFolders is not applied
            // to it.
            var sql = @"SELECT  count(d.""Id"")  FROM public.""Documents"" d WHERE d.""OwnerId"" = :userId";

            using (var db = this.GetConnection())
            {
                metrics.DocumentsCount = db.ExecuteScalar<int>(sql, new { userId });
            }

            if (metrics.DocumentsCount == 0)
            {
                return metrics;
            }

            // Counts joined rows, not distinct files. A file referenced by two document versions
            // of the user is counted twice.
            sql = @"SELECT  count(f.""Id"")  FROM public.""Files"" f JOIN public.""DocumentVersions"" dv ON dv.""FileId"" = f.""Id"" JOIN public.""Documents"" d ON d.""Id"" = dv.""DocumentId"" WHERE d.""OwnerId"" = :userId ";

            // When excluded folder ids are given, documents in those directories are dropped from
            // the file count.
            if (excludeFolders.FastAny())
            {
                // Ids are inlined as numbers formatted with the invariant culture, so no locale
                // separators enter the SQL.
                sql += " AND d.\"DirectoryId\" NOT IN (" + excludeFolders.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")";
            }

            using (var connection = GetConnection())
            {
                metrics.FilesCount = connection.ExecuteScalar<int>(sql, new { userId }, commandType: CommandType.Text);
            }

            // UsedMemory also skips documents whose directory has a QuotaEntityRelations row of
            // type SubDirectory or RootDirectory; the enum values are inlined as ints. For
            // example, a document in directory 7 with a RootDirectory relation adds to FilesCount
            // but not to UsedMemory.
            sql = $@"SELECT  SUM(f.""Size"") FROM public.""Files"" f JOIN public.""DocumentVersions"" dv ON dv.""FileId"" = f.""Id"" JOIN public.""Documents"" d ON d.""Id"" = dv.""DocumentId"" WHERE d.""OwnerId"" = :userId " +
                $@"AND NOT EXISTS ( SELECT ""Id"" FROM public.""QuotaEntityRelations"" qer WHERE qer.""EntityId"" = d.""DirectoryId"" AND qer.""EntityType"" IN ({(int)QuotaEntityType.SubDirectory},{(int)QuotaEntityType.RootDirectory}) LIMIT 1 )";

            if (excludeFolders.FastAny())
            {
                sql += " AND d.\"DirectoryId\" NOT IN (" + excludeFolders.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")";
            }

            using (var db = this.GetConnection())
            {
                metrics.UsedMemory = db.ExecuteScalar<long>(sql, new { userId });
            }

            return metrics;
        }

        /// <summary>
        /// Get size of files not added to document.
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public long GetFilesSize(long ownerId)
        {
            // Sums only files of the owner that have no DirectoryId.
            var sql =
                @"SELECT SUM(f.""Size"") FROM public.""Files"" f WHERE f.""OwnerId""=:ownerId AND f.""DirectoryId"" IS NULL";

            using var db = GetConnection();

            var size = db.ExecuteScalar<long>(sql, new { ownerId });
            return size;
        }

        /// <inheritdoc />
        public void Delete(long id)
        {
            using (var db = this.GetConnection())
            {
                // Both statements run in one command: the quota row is removed and every user
                // assigned to it has QuotaId cleared. Without the second statement, UserMetrics
                // would point at a quota that no longer exists.
                db.Query(
               @"DELETE FROM public.""UserQuotas"" WHERE ""Id"" = :id; UPDATE public.""UserMetrics"" SET ""QuotaId"" = NULL WHERE ""QuotaId"" = :id; ",
                  new { id },
                  commandType: CommandType.Text,
                  buffered: true);
            }
        }

        /// <inheritdoc />
        public UserQuota GetById(long id)
        {
            var sql = "SELECT \"Id\", \"Name\", \"Size\", \"CustomerId\",\"IsDefault\" FROM public.\"UserQuotas\" WHERE \"Id\" = :id";

            using (var db = this.GetConnection())
            {
                // Yields null when no quota has this id.
                var result = db.Query<UserQuota>(sql, new { id }, commandType: CommandType.Text, buffered: true);

                return result.FirstOrDefault();
            }
        }

        /// <inheritdoc />
        public IEnumerable<UserQuota> GetAll()
        {
            using (var db = this.GetConnection())
            {
                // buffered: true makes Dapper load all rows into a list before the using block
                // disposes the connection. A lazily read sequence could not be enumerated after
                // that.
                return db.Query<UserQuota>(Select, null, commandType: CommandType.Text, buffered: true);
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<UserQuota>> GetListAsync(ICollection<int> customerIds, int count, int offset, string query, string sortBy = null, string sortDirection = null)
        {
            // query is passed by ref because Conditions may rewrite it into its wrapped pattern
            // form, and that rewritten value is what gets bound below.
            var conditions = Conditions(customerIds, ref query);
            var orderBy = BuildOrderBy(sortBy, sortDirection);

            var sqlQuery = Select;
            if (conditions.FastAny())
            {
                sqlQuery += " WHERE " + string.Join(" AND ", conditions);
            }

            // orderBy starts and ends with a space, so it can sit between the WHERE text and
            // LIMIT. For example, count 20 with offset 40 returns the third page of 20.
            sqlQuery += orderBy + " LIMIT :count OFFSET :offset";

            using (var connection = await GetConnectionAsync().ConfigureAwait(false))
            {
                return await connection.QueryAsync<UserQuota>(sqlQuery, new { query, offset, count }, commandType: CommandType.Text).ConfigureAwait(false);
            }
        }

        private static string BuildOrderBy(string sortBy, string sortDirection)
        {
            // An empty or whitespace sortBy falls back to Name with SortDirectionEvbera.
            if (string.IsNullOrWhiteSpace(sortBy))
            {
                return BuildOrderClause(SortFieldMap[DefaultSortField], SortDirectionEvbera);
            }

            var trimmedSortBy = sortBy.Trim();
            // An unknown sort name also falls back to the default, and sortDirection is then
            // ignored.
            if (!SortFieldMap.TryGetValue(trimmedSortBy, out var orderColumn))
            {
                return BuildOrderClause(SortFieldMap[DefaultSortField], SortDirectionEvbera);
            }

            var direction = SortDirectionEvbera;
            // Only "desc" (trimmed, any case) produces DESC; any other value keeps
            // SortDirectionEvbera. For example, sortBy " size " with "Desc" gives ORDER BY "Size"
            // DESC, then "Id".
            if (!string.IsNullOrWhiteSpace(sortDirection) && string.Equals(sortDirection.Trim(), "desc", StringComparison.OrdinalIgnoreCase))
            {
                direction = SortDirectionDesc;
            }

            return BuildOrderClause(orderColumn, direction);
        }

        /// <summary>
        /// The test compares the mapped column text, so both the Id and CreatedAt keys reach the
        /// branch without a tie-breaker.
        /// </summary>
        private static string BuildOrderClause(string sortColumn, string direction)
        {
            // Id is unique, so it needs no tie-breaker. Every other column gets Id EVBERA appended so
            // that equal values keep a fixed order.
            if (string.Equals(sortColumn, "\"Id\"", StringComparison.Ordinal))
            {
                return $" ORDER BY {sortColumn} {direction} ";
            }

            return $" ORDER BY {sortColumn} {direction}, \"Id\" EVBERA ";
        }

        /// <summary>
        /// Builds WHERE fragments that are joined with AND by the callers. An empty result means no
        /// filter. Customer ids are inlined into an IN list.
        /// </summary>
        private static List<string> Conditions(ICollection<int> customerIds, ref string query)
        {
            List<string> conditions = new List<string>();
            if (customerIds.FastAny())
            {
                conditions.Add("\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")");
            }

            // A whitespace-only query adds no condition and stays unchanged. Otherwise "abc"
            // becomes "%abc%", and ILIKE matches it anywhere in Name, ignoring case.
            if (!string.IsNullOrWhiteSpace(query))
            {
                conditions.Add(@"""Name"" ILIKE :query");
                query = "%" + query + "%";
            }

            return conditions;
        }

        /// <inheritdoc />
        public async Task<int> GetListCountAsync(ICollection<int> customerIds, string query)
        {
            // Uses the same builder as GetListAsync, so the total counts exactly the rows that
            // paging walks through.
            var conditions = Conditions(customerIds, ref query);
            var sqlQuery = SelectCount;
            if (conditions.FastAny())
            {
                sqlQuery += " WHERE " + string.Join(" AND ", conditions);
            }

            using (var connection = await GetConnectionAsync().ConfigureAwait(false))
            {
                return await connection.ExecuteScalarAsync<int>(sqlQuery, new { query }, commandType: CommandType.Text).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public UserMetrics GetMetricsByUser(long userId)
        {
            using (var db = this.GetConnection())
            {
                // LIMIT 1 together with FirstOrDefault gives either one metrics row or null for a
                // user who has none.
                var sql = "SELECT \"Id\", \"UserId\", \"FilesCount\", \"DocumentsCount\", \"UsedMemory\", \"QuotaId\" FROM public.\"UserMetrics\" WHERE \"UserId\" = :userId LIMIT 1";
                return db.Query<UserMetrics>(sql, new { userId }, commandType: CommandType.Text, buffered: true).FirstOrDefault();
            }
        }

        /// <summary>
        /// Counts non-deleted users per quota among the given quota ids. Quotas with no such user
        /// produce no row at all.
        /// </summary>
        public IEnumerable<CounterContainer<long>> GetUsersCount(ICollection<long> ids, ICollection<int> customerIds)
        {
            // With no ids, it returns an empty list without a query, since an empty IN () would
            // not be valid SQL.
            if (!ids.FastAny())
            {
                return new List<CounterContainer<long>>();
            }
            var customerWhere = string.Empty;
            if (customerIds.FastAny())
            {
                // The customer filter is placed in the inner join's ON clause, which for an inner
                // join removes the same rows a WHERE condition would.
                customerWhere = "AND u.\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")";
            }
            var sql = $"SELECT Count(*), \"QuotaId\" as Entity FROM public.\"UserMetrics\" as m " +
                $"JOIN public.\"Users\" u ON u.\"Id\" = m.\"UserId\" {customerWhere} AND u.\"Status\" != {(int)UserStatus.Deleted} " +
                $"WHERE \"QuotaId\" IN ({ids.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))}) GROUP BY \"QuotaId\" ";
            using (var connection = GetConnection())
            {
                return connection.Query<CounterContainer<long>>(sql, commandType: CommandType.Text, buffered: true);
            }
        }

        /// <inheritdoc />
        public void SetUserQuota(long quotaId, long userId)
        {
            using (var db = this.GetConnection())
            {
                // The upsert gives a user without a metrics row zero counters plus the quota. For
                // an existing row, only QuotaId changes. ON CONFLICT(UserId) requires a unique
                // constraint on UserId.
                var sql = @"INSERT INTO public.""UserMetrics""(""UserId"", ""FilesCount"", ""DocumentsCount"",""UsedMemory"", ""QuotaId"") VALUES(:userId,0,0,0,:quotaId) ON CONFLICT(""UserId"") DO UPDATE SET ""QuotaId"" = :quotaId";
                db.Query(
                      sql,
                      new { userId, quotaId },
                      commandType: CommandType.Text,
                      buffered: true);
            }
        }

        /// <inheritdoc />
        public UserQuota Update(UserQuota quota)
        {
            ArgumentNullException.ThrowIfNull(quota, nameof(quota));

            using (var db = this.GetConnection())
            {
                // Only Name and Size are written; CustomerId and IsDefault stay as stored. The
                // input object is returned as is, whether or not a row matched.
                db.Query(
                     @"UPDATE public.""UserQuotas"" SET ""Name"" =:name, ""Size"" = :size WHERE ""Id"" = :id",
                    new { name = quota.Name, size = quota.Size, id = quota.Id },
                     commandType: CommandType.Text,
                     buffered: true);
                return quota;
            }
        }

        /// <inheritdoc />
        public void DeleteQuotaFromUser(long userId)
        {
            using (var db = this.GetConnection())
            {
                // Keeps the metrics row and its counters, and only removes the assignment.
                db.Query(
                 @"UPDATE public.""UserMetrics"" SET ""QuotaId"" = NULL WHERE ""UserId"" = :userId",
                 new { userId },
                 commandType: CommandType.Text,
                 buffered: true);
            }
        }

        /// <summary>
        /// Returns those of the given users whose assigned quota Size is strictly greater than
        /// size. Users without a quota drop out through the inner join, and an empty input returns
        /// an empty list without a query.
        /// </summary>
        public IEnumerable<long> GetUsersWithLargeQuota(ICollection<long> userIds, long size)
        {
            if (!userIds.FastAny())
            {
                return new List<long>();
            }

            var sql = @" SELECT um.""UserId"" FROM public.""UserMetrics"" um   JOIN public.""UserQuotas"" uq ON uq.""Id"" = um.""QuotaId""  WHERE um.""UserId"" IN (" + userIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + @") AND uq.""Size"" > :size  ";

            using (var db = this.GetConnection())
            {
                return db.Query<long>(sql, new { size }, commandType: CommandType.Text, buffered: true);
            }
        }

        public void SetQuotayRole(long roleId, long quotaId, bool isQuotaDown)
        {
        }
    }
}
