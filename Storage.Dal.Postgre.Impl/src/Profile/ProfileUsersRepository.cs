/*
 * Reads filtered, sorted and paged user profiles from PostgreSQL through Dapper. GetConditions
 * turns the request filters into WHERE fragments. AddSearchCondition appends a text-search
 * fragment and returns the ILIKE pattern bound as :query. GetCount and GetList both build on these
 * fragments, which refer to the aliases u, c, ct, qr, um and q, so every join that a fragment or
 * sort field uses must be present. GetList either runs one query or, when paging, selects a page
 * of ids first and joins the details onto it. It then attaches roles to the users through
 * IRoleService in a single call.
 */
using Dapper;
using Storage.Dal.Postgre.Impl.PermissionRoles;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.Profile.Entities;

using System.Data;
using System.Globalization;

namespace Storage.Dal.Postgre.Impl.Profile
{
    /// <summary>
    /// Реализация репозитория для работы с пользователями.
    /// </summary>
    public sealed class ProfileUsersRepository : RepositoryBase, IProfileUsersRepository
    {
        /// <summary>
        /// Both joins are INNER, so users without a contact or customer row are dropped. Because
        /// the joins appear in every query, counts and lists stay consistent.
        /// </summary>
        private const string ContactsJoin = "INNER JOIN public.\"Contacts\" c ON c.\"Id\" = u.\"ContactId\"";
        private const string CustomersJoin = "INNER JOIN public.\"Customers\" ct ON ct.\"Id\" = u.\"CustomerId\"";
        /// <summary>
        /// This is static readonly rather than const because the int interpolation hole makes the
        /// string non-constant. As a LEFT join it keeps users without a relation, with qr columns
        /// set to null.
        /// </summary>
        private static readonly string QuotaRelationJoin = "LEFT JOIN public.\"QuotaEntityRelations\" qr " +
            $"ON qr.\"EntityId\" = u.\"Id\" AND qr.\"EntityType\" = {5}";
        private const string QuotaJoin = "LEFT JOIN public.\"UserQuotas\" q ON q.\"Id\" = qr.\"QuotaId\"";
        private const string MetricsJoin = "LEFT JOIN public.\"UserMetrics\" um ON um.\"UserId\" = u.\"Id\"";

        private readonly IRoleService _roleService;

        public ProfileUsersRepository(IConnectionProvider connectionProvider, IRoleService roleService)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
            _roleService = roleService;
        }

        /// <summary>
        /// Only the joins that the WHERE fragments need are added. Contacts and Customers are
        /// always joined, metrics only for the used-memory bounds, and the quota relation only for
        /// the QuotaIds filter. q is never joined here because no condition reads it.
        /// </summary>
        public int GetCount(ProfileUserConditions request)
        {
            ArgumentNullException.ThrowIfNull(request);

            List<string> conditions = GetConditions(request);
            // This must run after GetConditions because it appends to the same list. It returns an
            // empty string when there is no search text, and then no fragment uses :query.
            string query = AddSearchCondition(request, conditions);

            List<string> joins = new() { ContactsJoin, CustomersJoin };
            if (request.UsingQuotaSizeFrom is not null || request.UsingQuotaSizeTo is not null)
                joins.Add(MetricsJoin);

            if (request.QuotaIds.FastAny())
                joins.Add(QuotaRelationJoin);

            string sql = "SELECT Count(*) FROM public.\"Users\" u " +
                $"{string.Join(" ", joins)} {SqlHelper.GetWhere(conditions, " AND ")}";

            using IDbConnection connection = GetConnection();
            // Anonymous-object properties bind by name to the :query, :BirtdateFrom and similar
            // placeholders. Id filters are inlined as literals rather than passed as parameters.
            // Count(*) always yields exactly one row, as QuerySingle requires.
            return connection.QuerySingle<int>(sql, new
            {
                query,
                request.BirtdateFrom,
                request.BirtdateTo,
                request.DateOfCreateFrom,
                request.DateOfCreateTo,
                request.LastVisitDateFrom,
                request.LastVisitDateTo,
                request.UsingQuotaSizeFrom,
                request.UsingQuotaSizeTo
            });
        }

        /// <summary>
        /// A Count of 0 means no paging: every matching row is returned and Offset is ignored.
        /// </summary>
        public List<ProfileUserData> GetList(ProfileUserConditions request)
        {
            ArgumentNullException.ThrowIfNull(request);

            string sqlPagination = string.Empty;
            if (request.Count != 0)
            {
                sqlPagination += $" LIMIT {request.Count} OFFSET {request.Offset}";
            }

            List<string> conditions = GetConditions(request);
            string query = AddSearchCondition(request, conditions);

            // Используем дефолтный тип sorting
            string sortField = "c.\"FullName\"";
            // Any SortField value without a case keeps the FullName default.
            switch (request.SortField)
            {
                case ProfileSortField.Name:
                case ProfileSortField.FullName:
                    sortField = "c.\"FullName\"";
                    break;
                case ProfileSortField.Type:
                    sortField = "c.\"Type\"";
                    break;
                case ProfileSortField.Email:
                    sortField = "c.\"Email\"";
                    break;
                case ProfileSortField.PhoneNumber:
                    sortField = "c.\"PhoneNumber\"";
                    break;
                case ProfileSortField.BirthDate:
                    sortField = "c.\"BirthDate\"";
                    break;
                case ProfileSortField.DateOfCreate:
                    sortField = "u.\"Timestamp\"";
                    break;
                case ProfileSortField.DateTimeLast:
                    sortField = "u.\"LoginDate\"";
                    break;
                case ProfileSortField.State:
                    sortField = "u.\"Status\"";
                    break;
                case ProfileSortField.Quota:
                    sortField = "q.\"Name\"";
                    break;
                case ProfileSortField.QuotaSize:
                    sortField = "q.\"Size\"";
                    break;
                case ProfileSortField.UsingQuotaSize:
                    sortField = "um.\"UsedMemory\"";
                    break;
                case ProfileSortField.Login:
                    sortField = "u.\"Login\"";
                    break;
                case ProfileSortField.CustomerTitle:
                    sortField = "ct.\"Title\"";
                    break;
            }

            // ascending/DESC sorting
            string order = " NULLS FIRST";
            // Only SortOrder 1 sorts descending with nulls last. Null, 0 or any other value gives
            // ascending order with nulls first, because the default string carries no direction
            // keyword.
            if (request.SortOrder.HasValue && request.SortOrder.Value == 1)
                order = "DESC NULLS LAST";

            // The aliases DateOfCreate, QuotaName and QuotaSize let Dapper map these columns to
            // ProfileUserData by name.
            string columnsSql = "SELECT u.\"Id\", u.\"CustomerId\", u.\"ContactId\", u.\"Login\", u.\"Name\", u.\"LoginDate\", c.\"FirstName\", c.\"Surname\", c.\"MiddleName\", c.\"Email\", u.\"Type\", c.\"Json\", u.\"Status\", c.\"FullName\",c.\"BirthDate\", c.\"PhoneNumber\", c.\"AddressId\" , u.\"Timestamp\" as DateOfCreate, q.\"Name\" as QuotaName, q.\"Size\" as QuotaSize,um.\"UsedMemory\",c.\"IsConfirmed\", u.\"PhotoId\" ";
            string joinsSql = $"{ContactsJoin} {CustomersJoin} {MetricsJoin} {QuotaRelationJoin} {QuotaJoin}";
            string orderSql = $"ORDER BY {sortField} {order}";

            string sql;
            if (request.Count == 0)
            {
                sql = $"{columnsSql} FROM public.\"Users\" u {joinsSql} {SqlHelper.GetWhere(conditions, " AND ")} {orderSql}";
            }
            else
            {
                // В постраничном режиме обрезаем users перед подключением customer/contact/metrics/quota joins,
                // чтобы PostgreSQL не нумеровал всю фильтрованную выборку только для получения 50-100 строк намечки.
                string pageJoinsSql = GetPageJoins(request);
                // The inner query joins only what its WHERE and ORDER BY reference. It applies the
                // same ORDER BY before LIMIT/OFFSET, so the page is the correct slice of the full
                // ordering.
                string pageSql = $"SELECT u.\"Id\" FROM public.\"Users\" u {pageJoinsSql} {SqlHelper.GetWhere(conditions, " AND ")} {orderSql} {sqlPagination}";

                // The outer ORDER BY is needed because joining onto a subquery does not keep its
                // row order. For example, with Count 50 and Offset 100, the inner query picks the
                // ids at positions 101–150, and the outer query joins their details and sorts them
                // again.
                sql = columnsSql + " FROM (" + pageSql + ") p " +
                    "INNER JOIN public.\"Users\" u ON u.\"Id\" = p.\"Id\" " +
                    $"{joinsSql} {orderSql}";
            }

            using IDbConnection connection = GetConnection();
            var sqlParams = new
            {
                query,
                request.BirtdateFrom,
                request.BirtdateTo,
                request.DateOfCreateFrom,
                request.DateOfCreateTo,
                request.LastVisitDateFrom,
                request.LastVisitDateTo,
                request.UsingQuotaSizeFrom,
                request.UsingQuotaSizeTo
            };

            // The rows are materialized into a list so FillRoles can look up and assign roles on
            // these same objects.
            List<ProfileUserData> users = [.. connection.Query<ProfileUserData>(sql, sqlParams)];

            FillRoles(users);

            return users;
        }

        /// <summary>
        /// Contacts and Customers are always joined because conditions and the default sort read c.
        /// um is joined for the used-memory bounds or sort. qr is joined for a QuotaIds filter or a
        /// quota sort, and q only for a quota sort, since q's join condition reads qr.
        /// </summary>
        private static string GetPageJoins(ProfileUserConditions request)
        {
            List<string> joins = new() { ContactsJoin, CustomersJoin };

            bool quotaSortRequested = request.SortField == ProfileSortField.Quota ||
                request.SortField == ProfileSortField.QuotaSize;
            if (request.UsingQuotaSizeFrom is not null ||
                request.UsingQuotaSizeTo is not null ||
                request.SortField == ProfileSortField.UsingQuotaSize)
            {
                joins.Add(MetricsJoin);
            }

            bool quotaConditionRequested = request.QuotaIds.FastAny();
            if (quotaConditionRequested || quotaSortRequested)
                joins.Add(QuotaRelationJoin);

            if (quotaSortRequested)
                joins.Add(QuotaJoin);

            return string.Join(" ", joins);
        }

        /// <summary>
        /// The search text is wrapped in % so it matches as a substring. The single :query pattern
        /// is tested against login, name, full name, email, phone and any address in UserEmails.
        /// </summary>
        private static string AddSearchCondition(ProfileUserConditions request, List<string> conditions)
        {
            if (string.IsNullOrWhiteSpace(request.Query))
                return string.Empty;

            conditions.Add("(u.\"Login\" ILIKE :query OR u.\"Name\" ILIKE :query OR c.\"FullName\" ILIKE :query OR c.\"Email\" ILIKE :query OR c.\"PhoneNumber\" ILIKE :query OR u.\"Id\" IN (SELECT ue.\"UserId\" FROM public.\"UserEmails\" ue WHERE ue.\"Email\" ILIKE :query))");
            return $"%{request.Query}%";
        }

        /// <summary>
        /// All users are resolved with one GetByUsers call. A user absent from the returned
        /// dictionary gets an empty list, and a found user gets a new list copied from the returned
        /// one.
        /// </summary>
        private void FillRoles(List<ProfileUserData> users)
        {
            if (!users.FastAny())
                return;

            // Only Id and CustomerId are filled in on these User objects.
            List<User> roleUsers =
            [
                .. users.Select(x => new User
                {
                    Id = x.Id,
                    CustomerId = x.CustomerId
                })
            ];

            var userRoles = _roleService.GetByUsers(roleUsers);
            foreach (var user in users)
            {
                user.Roles = userRoles.TryGetValue(user.Id, out List<Role>? roles)
                    ? [.. roles]
                    : new List<Role>(0);
            }
        }

        /// <summary>
        /// Each fragment is ANDed by the callers. Id lists are formatted with the invariant culture
        /// and inlined into IN lists.
        /// </summary>
        private static List<string> GetConditions(ProfileUserConditions request)
        {
            List<string> conditions = [];

            if (request.CustomerIds.FastAny())
            {
                string customers = request.CustomerIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
                conditions.Add($"u.\"CustomerId\" IN ({customers})");
            }

            // Список возможных сатусов пользователя.
            if (request.UserStatuses.FastAny())
            {
                string statuses = $"{request.UserStatuses.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))}";
                conditions.Add($"u.\"Status\" IN ({statuses})");
            }
            else
            {
                // With no statuses requested, the filter still applies and limits users to Status
                // 1 or -2.
                conditions.Add($"u.\"Status\" IN ({1},{-2})");
            }

            if (request.PositionIds.FastAny())
            {
                string positions = request.PositionIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
                conditions.Add($"EXISTS ( SELECT up.\"Id\" FROM public.\"UserPositions\" up WHERE up.\"UserId\" = u.\"Id\" AND up.\"Id\" IN ({positions}) LIMIT 1)");
            }

            if (request.SupervisorIds.FastAny())
            {
                string supervisors = request.SupervisorIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
                conditions.Add($"EXISTS ( SELECT up.\"Id\" FROM public.\"UserPositions\" up WHERE up.\"UserId\" = u.\"Id\" AND up.\"ParentUserId\" IN ({supervisors}) LIMIT 1)");
            }

            // Both filters go into a single parenthesized OR, so a user matches if assigned one of
            // the roles or if they belong to one of the customers. For example, Roles [7] with
            // RoleCustomerIds [3] gives (EXISTS(... IN (7)) OR u."CustomerId" IN (3)).
            if (request.Roles.FastAny() || request.RoleCustomerIds.FastAny())
            {
                List<string> o = new(2);
                if (request.Roles.FastAny())
                {
                    string roleIds = request.Roles.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
                    o.Add($"EXISTS(SELECT rur.\"Id\" FROM public.\"RoleUserRelations\" rur WHERE rur.\"UserId\" = u.\"Id\" AND rur.\"RoleId\" IN ({roleIds}))");
                }

                if (request.RoleCustomerIds.FastAny())
                {
                    string customerIds = request.RoleCustomerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
                    o.Add($"u.\"CustomerId\" IN ({customerIds})");
                }

                conditions.Add($"({string.Join(" OR ", o)})");
            }

            if (request.UserTypes.FastAny())
            {
                string userTypes = request.UserTypes.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
                conditions.Add($"u.\"Type\" IN ({userTypes})");
            }

            if (request.Genders.FastAny())
            {
                string genders = request.Genders.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
                conditions.Add($"u.\"Gender\" IN ({genders})");
            }

            if (request.AddressIds.FastAny())
            {
                string addressIds = request.AddressIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
                conditions.Add($"c.\"AddressId\" IN ({addressIds})");
            }

            // The birth-date bounds are inclusive, while the creation, last-visit and used-memory
            // bounds below are strict.
            if (request.BirtdateFrom.HasValue)
                conditions.Add($"c.\"BirthDate\" >= :BirtdateFrom");
            if (request.BirtdateTo.HasValue)
                conditions.Add($"c.\"BirthDate\" <= :BirtdateTo");

            if (request.DateOfCreateFrom.HasValue)
                conditions.Add($"u.\"Timestamp\" > :DateOfCreateFrom");
            if (request.DateOfCreateTo.HasValue)
                conditions.Add($"u.\"Timestamp\" < :DateOfCreateTo");

            if (request.LastVisitDateFrom.HasValue)
                conditions.Add($"u.\"LoginDate\" > :LastVisitDateFrom");
            if (request.LastVisitDateTo.HasValue)
                conditions.Add($"u.\"LoginDate\" < :LastVisitDateTo");

            // This reads qr, so both callers add QuotaRelationJoin whenever QuotaIds is non-empty.
            // Users without a relation row have a null QuotaId and are excluded.
            if (request.QuotaIds.FastAny())
            {
                string ids = request.QuotaIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
                conditions.Add($"qr.\"QuotaId\" IN ({ids})");
            }

            // This reads um, which both callers join whenever either used-memory bound is set.
            // Users without a metrics row have a null UsedMemory and fail the comparison.
            if (request.UsingQuotaSizeFrom.HasValue)
                conditions.Add($"um.\"UsedMemory\" > :UsingQuotaSizeFrom");
            if (request.UsingQuotaSizeTo.HasValue)
                conditions.Add($"um.\"UsedMemory\" < :UsingQuotaSizeTo");

            // Users whose Id is in SkipIds are excluded.
            if (request.SkipIds.FastAny())
            {
                string userIds = request.SkipIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
                conditions.Add($"u.\"Id\" NOT IN ({userIds})");
            }

            return conditions;
        }
    }
}
