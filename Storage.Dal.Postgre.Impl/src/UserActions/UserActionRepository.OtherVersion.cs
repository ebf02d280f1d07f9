/*
 * Stores and reads user action records in PostgreSQL through Dapper, together with their
 * per-culture descriptions, per-culture action type descriptions and per-customer export schedule
 * rows. Every public method opens its own connection from the base class and disposes it before
 * returning, and only Save wraps its writes in an explicit transaction. GetList/GetListAsync and
 * Count/CountAsync each share a private builder that turns a UserActionRequest into SQL text plus
 * DynamicParameters, so the sync and async paths issue identical statements. Id lists are written
 * into IN clauses, while text and dates travel as named parameters. GetUserActivites rolls raw
 * actions up into per-day, per-customer totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Core.Entities;
using Storage.Server.Dal.Core.Entites;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Dal.Postgre.Impl.UserActions
{
    public sealed class UserActionRepository : RepositoryBase, IUserActionRepository
    {
        /// <summary>
        /// Hands the connection provider and a repository constant to RepositoryBase, which
        /// supplies GetConnection and GetConnectionAsync used by every method here.
        /// </summary>
        public UserActionRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerUserActions)
        {
        }

        /// <summary>
        /// Inserts the items one row at a time inside one transaction and writes each generated Id
        /// back onto its item, returning the same list instance. A null list returns null; an empty
        /// list commits an empty transaction. If any insert fails, all rows are rolled back, but
        /// Ids already assigned to earlier items stay set on those objects.
        /// </summary>
        public List<UserActionData> Save(List<UserActionData> items)
        {
            if (items == null)
                return null;

            using (var connection = GetConnection())
            {
                // BeginTransaction needs an open connection, so it is opened here only if the
                // provider returned it closed.
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                using (var trans = connection.BeginTransaction())
                {
                    try
                    {
                        foreach (var data in items)
                        {
                            const string sql =
                                @"INSERT INTO public.""UserActions"" (""UserId"",""UserName"" ,""Type"",""TypeCode"",""EntityId"" ,""EntityType"" ,""Description"" ,""Date"" ,""Json""  ,""Hash"", ""CustomerId"",""IsAdditional"") " +
                                @" VALUES (:UserId,:UserName,:Type,:TypeCode,:EntityId ,:EntityType ,:Description ,:Date  ,:Json ,:Hash, :CustomerId, :IsAdditional) RETURNING ""Id"";";

                            // ExecuteScalar reads the value produced by RETURNING "Id". Hash is
                            // the MD5 string of Json and is null when Json is null.
                            data.Id = connection.ExecuteScalar<long>(sql, new
                            {
                                data.UserId,
                                data.UserName,
                                data.Type,
                                data.TypeCode,
                                data.EntityType,
                                data.Description,
                                data.Date,
                                data.Json,
                                data.EntityId,
                                Hash = data.Json?.ComputeMd5String(),
                                data.CustomerId,
                                data.IsAdditional
                            }, trans, commandType: CommandType.Text);
                        }

                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        // A bare throw rethrows the original exception with its stack trace after
                        // the rollback.
                        throw;
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Sends every description as one batched command of INSERT statements joined by
        /// semicolons, with no explicit transaction. A null or empty list is returned as is without
        /// touching the database.
        /// </summary>
        public List<UserActionDescription> SaveDescriptions(List<UserActionDescription> descriptions)
        {
            if (descriptions == null || !descriptions.FastAny())
                return descriptions;

            var queries = new List<string>();
            var parameters = new DynamicParameters();

            for (var i = 0; i < descriptions.Count; i++)
            {
                var description = descriptions[i];
                // Index-suffixed names keep each row's parameters distinct inside the single
                // command; for two items the batch uses :ActionId0/:Culture0/:Description0 and
                // then :ActionId1/:Culture1/:Description1.
                var idVariable = $":ActionId{i}";
                var cultureVariable = $":Culture{i}";
                var descVariable = $":Description{i}";
                const string format = @"INSERT INTO public.""UserActionDescriptions""(""ActionId"", ""Culture"", ""Description"") VALUES({0}, {1}, {2})";

                parameters.Add(idVariable, description.ActionId);
                parameters.Add(descVariable, description.Description);
                parameters.Add(cultureVariable, description.Culture);
                queries.Add(string.Format(format, idVariable, cultureVariable, descVariable));
            }

            var sql = string.Join(";", queries);

            using var connection = GetConnection();
            connection.Execute(sql, parameters, commandType: CommandType.Text);

            return descriptions;
        }

        public List<UserActionData> GetList(UserActionRequest actionRequest)
        {
            ArgumentNullException.ThrowIfNull(actionRequest);

            using var connection = GetConnection();

            // The SQL is built after the connection is created, but nothing runs until Query
            // executes.
            var (sql, parameters) = BuildGetListQuery(actionRequest);

            return connection
                .Query<UserActionData>(sql, parameters, commandType: CommandType.Text)
                .ToList();
        }

        /// <summary>
        /// Returns future that execute query to get user actions
        /// </summary>
        /// <param name="actionRequest">Action request which contains filter options</param>
        /// <param name="cancellationToken">Task cancellation token</param>
        /// <returns>User actions by options</returns>
        public async Task<List<UserActionData>> GetListAsync(UserActionRequest actionRequest, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(actionRequest);

            await using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);

            var (sql, parameters) = BuildGetListQuery(actionRequest);
            // CommandDefinition passes the token to Dapper so that the running query can be
            // cancelled.
            var command = new CommandDefinition(sql, parameters, commandType: CommandType.Text, cancellationToken: cancellationToken);
            var result = await connection.QueryAsync<UserActionData>(command).ConfigureAwait(false);

            return result.ToList();
        }

        /// <summary>
        /// Builds the list query: each filter that is present adds one condition, and the
        /// conditions are joined with " AND " by SqlHelper.GetWhere. The ordering and paging clause
        /// comes after them. BuildCountQuery applies the same filters, so Count and GetList agree
        /// for a given request.
        /// </summary>
        private static (string sql, DynamicParameters parameters) BuildGetListQuery(UserActionRequest actionRequest)
        {
            var parameters = new DynamicParameters();
            var conditions = new List<string>();
            // Only a blank culture is replaced by CultureConst.Default. Any other value is used
            // unchanged, unlike the NormalizeCulture path used for action types.
            parameters.Add(":culture", string.IsNullOrWhiteSpace(actionRequest.Culture) ? CultureConst.Default : actionRequest.Culture);

            if (!string.IsNullOrEmpty(actionRequest.Like))
            {
                // ILIKE matches without regard to case. The text is searched in both the action's
                // own Description and its localized description for the culture.
                conditions.Add(@"(ua.""Description"" ILIKE (:query) OR ad.""Description"" ILIKE (:query))");
                // Wrapping the term in % turns it into a substring match, so "log" matches "Login
                // failed".
                parameters.Add(":query", "%" + actionRequest.Like + "%");
            }

            if (actionRequest.TypeCodeIds.FastAny())
            {
                conditions.Add(@"td.""Id"" IN (" + string.Join(", ", actionRequest.TypeCodeIds) + ")");
            }

            if (actionRequest.ActionTypes.FastAny())
            {
                conditions.Add(@"ua.""Type"" IN (" + string.Join(", ", actionRequest.ActionTypes) + ")");
            }

            if (actionRequest.EntityTypes.FastAny())
            {
                conditions.Add(@"ua.""EntityType"" IN (" + string.Join(", ", actionRequest.EntityTypes) + ")");
            }

            // Without explicit entity ids, rows flagged IsAdditional are hidden. Asking for
            // specific entities returns their additional rows as well.
            if (actionRequest.EntityIds.FastAny())
            {
                conditions.Add(@"ua.""EntityId"" IN (" + string.Join(", ", actionRequest.EntityIds) + ")");

            }
            else
            {
                conditions.Add(@"ua.""IsAdditional"" = false");
            }

            if (actionRequest.UserIds.FastAny())
            {
                conditions.Add(@"ua.""UserId"" IN (" + string.Join(", ", actionRequest.UserIds) + ")");
            }

            if (actionRequest.StartDate != null)
            {
                conditions.Add(@"ua.""Date"" >= :StartDate");
                parameters.Add(":StartDate", actionRequest.StartDate);
            }

            // The range is half-open: StartDate is inclusive and EndDate is exclusive.
            if (actionRequest.EndDate != null)
            {
                conditions.Add(@"ua.""Date"" < :EndDate");
                parameters.Add(":EndDate", actionRequest.EndDate);
            }

            if (actionRequest.CustomerIds.FastAny())
            {
                conditions.Add(@"ua.""CustomerId"" IN (" + actionRequest.CustomerIds.ToInJoin(x => x.ToString()) + ")");
            }

            var where = SqlHelper.GetWhere(conditions, " AND ");

            // SortMode is appended directly as the sort direction for the Date column.
            var sort = @"ORDER BY ua.""Date"" " + actionRequest.SortMode;
            // Paging is added only when Offset or Size is set, and the missing one takes its
            // default. For example, Offset=40 with no Size gives LIMIT(20) OFFSET 40.
            if (actionRequest.Offset != null || actionRequest.Size != null)
                sort += $@" LIMIT({actionRequest.Size ?? 20}) OFFSET {actionRequest.Offset ?? 0} ";

            // The LEFT JOINs keep actions that lack a localized description or type row. The
            // selected Description comes from the localized table, so it is null when no
            // translation exists for the culture. UserName is returned under the alias Name.
            return (string.Format(CultureInfo.InvariantCulture, @"SELECT ua.""Id""	,ua.""UserId"" ,ua.""Type"",ua.""EntityId"" ,ua.""EntityType"", ua.""TypeCode"", ad.""Description"" ,ua.""Date"" ,ua.""Json"" ,ua.""Hash"" ,ua.""UserName"" as Name,
	td.""Name"" as TypeName, td.""Level""  FROM public.""UserActions"" ua 
    LEFT JOIN public.""UserActionDescriptions"" ad ON ua.""Id"" = ad.""ActionId"" AND ad.""Culture"" = :culture
    LEFT JOIN public.""UserActionTypeDescriptions"" td ON td.""TypeCode"" = ua.""TypeCode"" AND td.""Culture"" = :culture
	 {0} {1}", where, sort), parameters);
        }

        /// <summary>
        /// Pages through action type descriptions for the normalized culture, ordered by Name
        /// descending. An optional Name substring filter is applied case-insensitively. The like
        /// parameter is always bound, but it is referenced only when the filter clause is added.
        /// </summary>
        public List<UserActionTypeInfo> GetActionTypes(int count, int offset, string like, string culture)
        {
            culture = NormalizeCulture(culture);

            const string sql =
                @"SELECT ""Id"", ""TypeCode"", ""System"", ""Culture"", ""Name"", ""Level""  FROM public.""UserActionTypeDescriptions"" WHERE ""Culture"" = :culture";

            var query = sql;

            if (!string.IsNullOrWhiteSpace(like))
            {
                query += @" AND ""Name"" ILIKE :like ";
                like = "%" + like + "%";
            }

            query += @" ORDER BY ""Name"" desc LIMIT :count OFFSET :offset ";

            using var connection = GetConnection();
            return connection.Query<UserActionTypeInfo>(
                query, new { culture, like, count, offset }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Sets Level on every culture row that shares the TypeCode of the row with the given Id.
        /// If no row has that Id, the subquery yields NULL and nothing is updated. Query is used
        /// for the UPDATE, and its empty result is discarded.
        /// </summary>
        public void UpdateActionTypeLevel(int level, long id)
        {
            using var connection = GetConnection();
            const string sql = @"UPDATE public.""UserActionTypeDescriptions"" SET ""Level"" = :level WHERE ""TypeCode"" = (SELECT ""TypeCode"" FROM 
public.""UserActionTypeDescriptions"" WHERE ""Id"" = :id LIMIT 1)";

            connection.Query(sql, new { level, id });
        }

        /// <summary>
        /// Inserts each type with its own statement on one connection, without a transaction. ON
        /// CONFLICT DO NOTHING leaves an existing (TypeCode, Culture) row with its current Name and
        /// Level. Ids on the returned items are not filled in, and a null list returns null.
        /// </summary>
        public List<UserActionTypeInfo> SaveActionTypes(List<UserActionTypeInfo> types)
        {
            if (types == null)
                return null;

            using var connection = GetConnection();

            foreach (var type in types)
            {
                const string insertQuery =
                    @"INSERT INTO public.""UserActionTypeDescriptions""(""TypeCode"", ""System"", ""Culture"", ""Name"", ""Level"") " +
                    @"VALUES(:typeCode, :system, :culture, :name, :level) ON CONFLICT (""TypeCode"",""Culture"") DO NOTHING;";
                connection.Query(insertQuery, new { type.TypeCode, type.System, type.Culture, type.Name, type.Level });
            }

            return types;
        }

        /// <summary>
        /// Returns null when no row matches both the normalized culture and the code.
        /// </summary>
        public UserActionTypeInfo GetActionTypeByCode(string typeCode, string culture)
        {
            culture = NormalizeCulture(culture);
            using var connection = GetConnection();
            const string sql = @"SELECT ""Id"", ""TypeCode"", ""System"", ""Culture"", ""Name"", ""Level""  FROM public.""UserActionTypeDescriptions"" " +
                               @"WHERE ""Culture"" = :culture AND ""TypeCode"" = :typeCode";

            return connection.Query<UserActionTypeInfo>(
                sql, new { culture, typeCode }, commandType: CommandType.Text).FirstOrDefault();
        }

        /// <summary>
        /// Reduces any culture to CultureConst.En or CultureConst.Default. A blank value gives
        /// Default. Otherwise the part before the first '-' is lowercased and compared, ignoring
        /// case, with CultureConst.En; for example "EN-gb" gives the prefix "en". Any non-matching
        /// prefix falls back to Default.
        /// </summary>
        private static string NormalizeCulture(string culture)
        {
            if (string.IsNullOrWhiteSpace(culture))
                return CultureConst.Default;

            return string.Equals(culture.Split('-', 2)[0].ToLowerInvariant(), CultureConst.En, StringComparison.OrdinalIgnoreCase) ? CultureConst.En : CultureConst.Default;
        }

        public int Count(UserActionRequest actionRequest)
        {
            ArgumentNullException.ThrowIfNull(actionRequest);

            using var connection = GetConnection();

            var (sql, parameters) = BuildCountQuery(actionRequest);

            return connection.ExecuteScalar<int>(sql, parameters, commandType: CommandType.Text);
        }

        public async Task<int> CountAsync(UserActionRequest actionRequest, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(actionRequest);

            await using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);

            var (sql, parameters) = BuildCountQuery(actionRequest);

            var command = new CommandDefinition(sql, parameters, commandType: CommandType.Text, cancellationToken: cancellationToken);
            return await connection.ExecuteScalarAsync<int>(command).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the count query with the same filters as BuildGetListQuery. The description and
        /// type tables are joined only when a filter needs them, which keeps the plain count on
        /// UserActions alone.
        /// </summary>
        private static (string sql, DynamicParameters parameters) BuildCountQuery(UserActionRequest actionRequest)
        {
            var userActionJoins = new List<string>();
            var parameters = new DynamicParameters();
            parameters.Add(":culture", string.IsNullOrWhiteSpace(actionRequest.Culture) ? CultureConst.Default : actionRequest.Culture);
            var conditions = new List<string>();

            if (!string.IsNullOrEmpty(actionRequest.Like))
            {
                userActionJoins.Add(@" LEFT JOIN public.""UserActionDescriptions"" ad ON ua.""Id"" = ad.""ActionId"" AND ad.""Culture"" = :culture");
                conditions.Add(@"(ua.""Description"" ILIKE (:query) OR ad.""Description"" ILIKE (:query))");
                parameters.Add(":query", "%" + actionRequest.Like + "%");
            }

            if (actionRequest.TypeCodeIds.FastAny())
            {
                // This join is INNER while the list query uses LEFT. It is added only together
                // with the td."Id" IN condition, which already drops rows without a type match, so
                // the counts still line up.
                userActionJoins.Add(@" INNER JOIN public.""UserActionTypeDescriptions"" td ON td.""TypeCode"" = ua.""TypeCode"" AND td.""Culture"" = :culture");
                conditions.Add(@"td.""Id"" IN (" + string.Join(", ", actionRequest.TypeCodeIds) + ")");
            }

            if (actionRequest.ActionTypes.FastAny())
            {
                conditions.Add(@"ua.""Type"" IN (" + string.Join(", ", actionRequest.ActionTypes) + ")");
            }

            if (actionRequest.EntityTypes.FastAny())
            {
                conditions.Add(@"ua.""EntityType"" IN (" + string.Join(", ", actionRequest.EntityTypes) + ")");
            }

            if (actionRequest.EntityIds.FastAny())
            {
                conditions.Add(@"ua.""EntityId"" IN (" + string.Join(", ", actionRequest.EntityIds) + ")");

            }
            else
            {
                conditions.Add(@"ua.""IsAdditional"" = false");
            }

            if (actionRequest.UserIds.FastAny())
            {
                conditions.Add(@"ua.""UserId"" IN (" + string.Join(", ", actionRequest.UserIds) + ")");
            }

            // HasValue is equivalent to the != null checks in the list builder.
            if (actionRequest.StartDate.HasValue)
            {
                conditions.Add(@"ua.""Date"" >= :StartDate");
                parameters.Add(":StartDate", actionRequest.StartDate);
            }

            if (actionRequest.EndDate.HasValue)
            {
                conditions.Add(@"ua.""Date"" < :EndDate");
                parameters.Add(":EndDate", actionRequest.EndDate);
            }

            if (actionRequest.CustomerIds != null && actionRequest.CustomerIds.Any())
            {
                conditions.Add(@"ua.""CustomerId"" IN (" + actionRequest.CustomerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")");
            }

            // Any joins are placed before the WHERE clause, and an empty join list adds only blank
            // space.
            var sql = string.Format(CultureInfo.InvariantCulture, @"SELECT COUNT(*) FROM public.""UserActions"" ua {0} {1}",
                string.Join(" ", userActionJoins), SqlHelper.GetWhere(conditions, " AND "));

            return (sql, parameters);
        }

        /// <summary>
        /// Upserts the schedule row keyed by CustomerId, so calling it again for the same customer
        /// only replaces Status. The enum is stored as its integer value.
        /// </summary>
        public void SaveSchedule(int customerId, ActionExportStatus status)
        {
            const string sql =
                "INSERT INTO public.\"UserActionsExportSchedule\"(\"CustomerId\", \"Status\") VALUES(:customerId, :status) ON CONFLICT(\"CustomerId\") DO UPDATE SET \"Status\" = :status";
            using (var connection = GetConnection())
                connection.Query(sql, new
                {
                    customerId,
                    status = (int)status
                });
        }

        /// <summary>
        /// Returns only the schedule rows whose Status is stored as 0.
        /// </summary>
        public List<UserActionExportSchedule> GetSchedule()
        {
            const string sql = @"SELECT ""CustomerId"", ""LastActionDate"", ""Status"" FROM public.""UserActionsExportSchedule"" WHERE ""Status"" = :status";
            using (var connection = GetConnection())
            {
                return connection.Query<UserActionExportSchedule>(sql, new
                {
                    status = 0
                }).ToList();
            }
        }

        /// <summary>
        /// Overwrites LastActionDate and Status for the customer. If no row exists for that
        /// CustomerId, nothing is changed and no error is raised.
        /// </summary>
        public void UpdateSchedule(UserActionExportSchedule schedule)
        {
            ArgumentNullException.ThrowIfNull(schedule);

            const string sql =
                "UPDATE public.\"UserActionsExportSchedule\" SET \"LastActionDate\" = :lastActionDate, \"Status\" = :status " +
                " WHERE \"CustomerId\" = :customerId";

            using (var connection = GetConnection())
                connection.Query(sql, new
                {
                    schedule.LastActionDate,
                    schedule.Status,
                    schedule.CustomerId
                });
        }

        /// <summary>
        /// Returns null when the customer has no schedule row.
        /// </summary>
        public UserActionExportSchedule GetSchedule(int customerId)
        {
            const string sql = @"SELECT ""CustomerId"", ""LastActionDate"", ""Status"" FROM public.""UserActionsExportSchedule"" WHERE ""CustomerId"" = :customerId";
            using (var connection = GetConnection())
            {
                return connection.Query<UserActionExportSchedule>(sql, new { customerId }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Totals page views, file downloads and auth actions per day and customer for
        /// request.CustomerId, optionally limited by From/To. Visitors counts the distinct users
        /// with at least one auth action that day.
        /// </summary>
        public IEnumerable<UserActivity> GetUserActivites(GetUserActivityRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var from = request.From;
            var to = request.To;
            var sortField = request.SortField;

            var conditions = GetUserActivityConditions(new List<int> { request.CustomerId }, from, to);

            // Date is the fallback sort for any UserActivitySort value not handled below. Ordering
            // is always ascending.
            var sort = "\"Date\"";
            switch (sortField)
            {
                case UserActivitySort.DateEvbera:
                    sort = "\"Date\"";
                    break;
                case UserActivitySort.Visitors:
                    sort = "Visitors";
                    break;
                case UserActivitySort.Files:
                    sort = "Files";
                    break;
                case UserActivitySort.Auths:
                    sort = "Auths";
                    break;
                case UserActivitySort.Documents:
                    sort = "Documents";
                    break;
            }

            // The inner query counts actions per day, type, user and customer, and the outer query
            // sums them per day and customer with FILTER. Example: user A has 3 page views and 1
            // auth on a day, and user B has 2 auths. The inner rows are (A, view, 3), (A, auth, 1)
            // and (B, auth, 2). The outer row gives Documents=3, Auths=3, Visitors=2, and Files is
            // NULL because a sum over no rows is NULL.
            var sql =
                @"SELECT date(ua.""Date""), ua.""CustomerId"", " +
                $@"sum(ua.count) filter (where ua.""TypeCode"" = '{UserActionType.DocumentPageView}') as Documents," +
                $@"sum(ua.count) filter (where ua.""TypeCode"" = '{UserActionType.DownloadFile}') as Files," +
                $@"sum(ua.count) filter (where ua.""TypeCode"" = '{UserActionType.Auth}') as Auths," +
                $@"count(distinct ua.""UserId"") filter (where ua.""TypeCode"" = '{UserActionType.Auth}') as Visitors " +
                @"from (select date(u.""Date"") as ""Date"", u.""UserId"", u.""CustomerId"", u.""TypeCode"", count(*) as count " +
                $@"from ""UserActions"" u where u.""TypeCode"" in ('{UserActionType.DocumentPageView}', '{UserActionType.Auth}', '{UserActionType.DownloadFile}') " +
                (conditions.FastAny() ? " and " + SqlHelper.JoinWhere(conditions, " AND ") : string.Empty) +
                @" group by date(u.""Date""), u.""TypeCode"", u.""UserId"", u.""CustomerId"") as ua " +
                @"GROUP BY ""Date"", ua.""CustomerId"" " +
                $"ORDER BY {sort} ";

            // from and to are always bound, but they are referenced only when the conditions
            // include them.
            using (var connection = GetConnection())
                return connection.Query<UserActivity>(sql, new { from, to }).ToList();
        }

        /// <summary>
        /// Builds WHERE fragments for the inner query. Column names are left unqualified, so they
        /// resolve against the UserActions alias u. Both date bounds are inclusive, unlike the
        /// exclusive EndDate of the list and count queries.
        /// </summary>
        private static List<string> GetUserActivityConditions(IEnumerable<int> customers, DateTime? from, DateTime? to)
        {
            var conditions = new List<string>();

            if (customers.FastAny())
            {
                conditions.Add(@"""CustomerId"" IN (" + customers.ToInJoin(x => x.ToString()) + ")");
            }

            // This adds only the condition text, and the caller supplies the :from value.
            if (from != null)
            {
                conditions.Add(@"""Date"" >= :from");
            }

            if (to != null)
            {
                conditions.Add(@"""Date"" <= :to");
            }

            return conditions;
        }
    }
}
