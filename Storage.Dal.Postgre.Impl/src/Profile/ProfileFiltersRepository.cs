/*
 * Builds the counted filter options for a user profile screen by running PostgreSQL queries
 * through Dapper. Each public method opens its own connection from the inherited connection
 * provider, runs one or more aggregate queries and returns counts grouped by department, email
 * state, position, supervisor, status, user type or customer. Methods that take a collection of
 * customer ids narrow the query with an inline IN list when the collection has items; when it is
 * empty, no customer restriction is added and every customer is counted. The paged lookups bind
 * count, offset and a wrapped like pattern, and split each row into a counter and its entity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.Profile.Entities;
using Storage.Server.Dal.Users;
using User = Storage.Server.Contracts.Models.User;
using UserType = Storage.Server.Contracts.Chat.V2.Users.UserType;

namespace Storage.Dal.Postgre.Impl.Profile;

public sealed class ProfileFiltersRepository : RepositoryBase, IProfileFiltersRepository
{
    /// <summary>
    /// Uses the storage server connection name, so every query here runs against that one database.
    /// </summary>
    public ProfileFiltersRepository(IConnectionProvider connectionProvider) :
        base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Returns one row per department of the customer with its user count. A department with no
    /// linked user produces no group and is left out, not returned with zero. The inner join to
    /// Users drops relations whose user row is absent.
    /// </summary>
    public List<ProfileCountedFilter> GetDepartmentsFilter(int customerId)
    {
        using var connection = GetConnection();
        return connection.Query<ProfileCountedFilter>(
                "SELECT gr.* , dip.\"Name\" FROM" +
                "(SELECT Count(*) as Count, dur.\"DepartmentId\" as \"Id\" FROM public.\"DepartmentUserRelation\" dur" +
                " JOIN public.\"Users\" u ON u.\"Id\" = dur.\"UserId\"" +
                " JOIN public.\"Departments\" d ON d.\"Id\" = dur.\"DepartmentId\" AND d.\"CustomerId\" = @customerId" +
                " GROUP BY dur.\"DepartmentId\") gr" +
                " JOIN public.\"Departments\" dip ON dip.\"Id\" = gr.\"Id\"", new { customerId })
            .ToList();
    }

    /// <summary>
    /// Returns exactly two fixed entries. Id 0 counts the customer's users whose contact has no
    /// email, and Id 1 counts those whose contact has one. Deleted users are not excluded here.
    /// </summary>
    public async Task<List<ProfileCountedFilter>> GetEmailActivationFilterAsync(int customerId)
    {
        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        var response = new List<ProfileCountedFilter>();
        // The two counts run one after another on the same connection, so they are two separate
        // snapshots rather than one consistent read.
        response.Add(new ProfileCountedFilter
        {
            Name = "Ожидание",
            Count = await connection.ExecuteScalarAsync<int>(
                    "SELECT count(*) FROM public.\"Contacts\" c JOIN public.\"Users\" u ON u.\"ContactId\" = c.\"Id\" "
                    + "WHERE u.\"CustomerId\" = @customerId and c.\"Email\" IS NULL", new { customerId }).ConfigureAwait(false),
            Id = 0
        });

        response.Add(new ProfileCountedFilter
        {
            Name = "Активные",
            Count = await connection.ExecuteScalarAsync<int>(
                "SELECT count(*) FROM public.\"Contacts\" c JOIN public.\"Users\" u ON u.\"ContactId\" = c.\"Id\" WHERE u.\"CustomerId\" = @customerId and c.\"Email\" IS NOT NULL",
                new { customerId }).ConfigureAwait(false),
            Id = 1
        });

        return response;
    }

    /// <summary>
    /// Counts contacts by confirmation flag across the given customers, skipping deleted users. The
    /// result always holds two entries, with not-confirmed first and confirmed second. An empty id
    /// list counts contacts of all customers.
    /// </summary>
    public async Task<IEnumerable<CounterContainer<EmailActivationStatus>>> GetEmailActivationFilterAsync(ICollection<int> customerIds)
    {
        string customerCondition = string.Empty;
        if (customerIds.FastAny())
        {
            // The ids are formatted with the invariant culture so the inline IN list always uses
            // plain digits.
            customerCondition =
                " AND u.\"CustomerId\" IN (" + customerIds.ToInJoin(_ => _.ToString(CultureInfo.InvariantCulture)) +
                ")";
        }

        var confirmedQuery = " SELECT Count(*)" +
                             "\tFROM public.\"Contacts\" c " +
                             $" JOIN public.\"Users\" u ON u.\"ContactId\" = c.\"Id\" AND u.\"Status\" != {(int)UserStatus.Deleted} {customerCondition} " +
                             " WHERE c.\"IsConfirmed\" = true";

        var notСonfirmedQuery = " SELECT Count(*)" +
                                "\tFROM public.\"Contacts\" c " +
                                $" JOIN public.\"Users\" u ON u.\"ContactId\" = c.\"Id\" AND u.\"Status\" != {(int)UserStatus.Deleted} {customerCondition} " +
                                " WHERE c.\"IsConfirmed\" = false";

        var response = new List<CounterContainer<EmailActivationStatus>>();
        using (var connection = await GetConnectionAsync().ConfigureAwait(false))
        {
            response.Add(new CounterContainer<EmailActivationStatus>
            {
                Count = await connection.ExecuteScalarAsync<int>(notСonfirmedQuery).ConfigureAwait(false),
                Entity = EmailActivationStatus.EmailNotConfirmed
            });

            response.Add(new CounterContainer<EmailActivationStatus>
            {
                Count = await connection.ExecuteScalarAsync<int>(confirmedQuery).ConfigureAwait(false),
                Entity = EmailActivationStatus.EmailConfirmed
            });
        }

        return response;
    }

    /// <summary>
    /// Pages through position rows, newest id first. Count is always selected as the constant 0, so
    /// the caller gets entities with no real counter.
    /// </summary>
    public IEnumerable<CounterContainer<UserPositionItem>> GetPositionFilter(
        ICollection<int> customerIds, int count, int offset, string like)
    {
        var filterGlobal = new List<string>();
        if (customerIds.FastAny())
        {
            filterGlobal.Add(
                " u.\"CustomerId\" IN (" + customerIds.ToInJoin(_ => _.ToString(CultureInfo.InvariantCulture)) + ")");
        }

        if (!string.IsNullOrEmpty(like))
        {
            // The ILIKE condition is added only for a non-empty search text, although the like
            // parameter is always bound. With like "dev" the bound value is "%dev%", which matches
            // any position containing dev in any letter case.
            filterGlobal.Add("p.\"Position\" ILIKE :like");
        }

        var query = " SELECT 0 as Count, p.\"Id\", p.\"Position\" " +
                    " FROM public.\"UserPositions\" p " +
                    " JOIN public.\"Users\" u " +
                    " ON u.\"Id\" = p.\"UserId\" " +
                    $" {SqlHelper.GetWhere(filterGlobal, " AND ")}" +
                    " ORDER BY p.\"Id\" " +
                    " DESC LIMIT " +
                    ":count " +
                    "OFFSET :offset";

        using var connection = GetConnection();
        // splitOn "Id" maps the columns before Id onto the container (Count) and the columns from
        // Id onward onto the entity, which the lambda then attaches.
        return connection.Query<CounterContainer<UserPositionItem>, UserPositionItem, CounterContainer<UserPositionItem>>(
            query, (c, u) =>
            {
                c.Entity = u;
                return c;
            },
            new { count, offset, like =$"%{like}%" },
            splitOn: "Id");
    }

    /// <summary>
    /// Lists supervisors, meaning the ParentUserId values in UserPositions, with the number of
    /// position rows under each. The result is paged by supervisor id descending and can be
    /// filtered by name.
    /// </summary>
    public IEnumerable<CounterContainer<User>> GetSupervisorFilter(
        ICollection<int> customerIds, int count, int offset, string like)
    {
        var filterGlobal = new List<string>();
        if (customerIds.FastAny())
        {
            filterGlobal.Add(
                " u.\"CustomerId\" IN (" + customerIds.ToInJoin(_ => _.ToString(CultureInfo.InvariantCulture)) + ")");
        }

        if (!string.IsNullOrEmpty(like))
        {
            filterGlobal.Add("u.\"Name\" ILIKE :like");
        }

        // The customer and name filters apply to the supervisor's own Users row, not to the
        // subordinates being counted.
        var query = " SELECT p.\"Count\", p.\"ParentUserId\" as Id , u.\"Name\" " +
                    " FROM (SELECT Count(*) as \"Count\", p.\"ParentUserId\" " +
                    " FROM public.\"UserPositions\" p " +
                    " GROUP BY p.\"ParentUserId\") p " +
                    " JOIN public.\"Users\" u " +
                    " ON u.\"Id\" = p.\"ParentUserId\" " +
                    $" {SqlHelper.GetWhere(filterGlobal, " AND ")}" +
                    " ORDER BY p.\"ParentUserId\" " +
                    " DESC LIMIT " +
                    ":count " +
                    "OFFSET :offset";

        using var connection = GetConnection();
        return connection.Query<CounterContainer<User>, User, CounterContainer<User>>(query, (c, u) =>
            {
                c.Entity = u;
                return c;
            },
            new { count, offset, like = $"%{like}%"},
            splitOn: "Id");
    }

    /// <summary>
    /// Groups one customer's users by status and fills in each display name from the numeric status
    /// through UserStatusNameMapper. Statuses with no users do not appear.
    /// </summary>
    public List<ProfileCountedFilter> GetUserStatusFilter(int customerId)
    {
        using var connection = GetConnection();
        var response = connection
            .Query<ProfileCountedFilter>(
                "SELECT Count(*) as Count, \"Status\" as Id " +
                "FROM public.\"Users\" " +
                "WHERE \"CustomerId\" = @customerId " +
                "GROUP BY \"Status\"", new { customerId })
            .ToList();

        foreach (var item in response)
        {
            item.Name = UserStatusNameMapper.MapToName(item.Id);
        }

        return response;
    }

    /// <summary>
    /// Groups users by status for the given customers, or for all users when the list is empty. The
    /// Status column is aliased as Entity so Dapper maps the integer straight onto the enum.
    /// </summary>
    public IEnumerable<CounterContainer<UserStatus>> GetUserStatusFilter(ICollection<int> customerIds)
    {
        using var connection = GetConnection();
        string customerCondition = string.Empty;
        if (customerIds.FastAny())
        {
            customerCondition = "WHERE \"CustomerId\" IN (" +
                                customerIds.ToInJoin(_ => _.ToString(CultureInfo.InvariantCulture)) + ")";
        }

        var query = " SELECT Count(*) as Count, \"Status\" as Entity " +
                    " FROM public.\"Users\" " +
                    customerCondition +
                    "\tGROUP BY \"Status\"";

        return connection.Query<CounterContainer<UserStatus>>(query).ToList();
    }

    /// <summary>
    /// Counts users of one type. The type condition is always present, so the WHERE clause is never
    /// empty even without customer ids.
    /// </summary>
    public int GetUserTypeFilter(UserType userType, ICollection<int> customerIds)
    {
        List<string> conditions = new List<string>
        {
            "\"Type\" = :userType"
        };

        if (customerIds.FastAny())
        {
            conditions.Add("\"CustomerId\" IN (" + customerIds.ToInJoin(_ => _.ToString(CultureInfo.InvariantCulture)) + ")");
        }

        string query = "SELECT COUNT(*) FROM public.\"Users\" " + SqlHelper.GetWhere(conditions, " AND ");
        using var connection = GetConnection();
        return connection.ExecuteScalar<int>(query, new { userType = (int)userType });
    }

    /// <summary>
    /// Returns every attribute counter in a single row. Three single-row aggregate subqueries are
    /// CROSS JOINed, and their aliased columns map by name onto UserAttributeCounters.
    /// </summary>
    public async Task<UserAttributeCounters> GetUserAttributeCountersAsync(ICollection<int> customerIds)
    {
        string customerIdsInJoin = customerIds.FastAny()
            ? customerIds.ToInJoin(_ => _.ToString(CultureInfo.InvariantCulture))
            : null;

        string customerCondition = customerIdsInJoin == null
            ? "TRUE"
            : $"u.\"CustomerId\" IN ({customerIdsInJoin})";

        // With ids, users also match when they hold an access right on one of those customers
        // whose Type is above the fixed threshold, even if they belong to another customer.
        // Without ids, the condition is TRUE.
        string supervisorCondition = customerIdsInJoin == null
            ? "TRUE"
            : $"({customerCondition} OR " +
              $"u.\"Id\" IN (SELECT uar.\"UserId\" FROM public.\"UserAccessRights\" uar " +
              $"WHERE uar.\"EntityId\" IN ({customerIdsInJoin}) AND uar.\"EntityType\" = {(int)EntityTypes.Customer} " +
              $"AND uar.\"Type\" > {-4096}))";

        string notDeletedUserConditionTemplate = $"u.\"Status\" IN ({(int)UserStatus.Active}, {(int)UserStatus.Banned})";
        string notDeletedUserCondition = $"u.\"Status\" <> {(int)UserStatus.Deleted}";

        // Status and type counts use only the customer condition, so the type counts include
        // deleted users.
        string statusProjection = $"SELECT " +
                                  $"count(*) FILTER (WHERE u.\"Status\" = {(int)UserStatus.Active}) AS \"StatusActive\", " +
                                  $"count(*) FILTER (WHERE u.\"Status\" = {(int)UserStatus.Banned}) AS \"StatusBan\", " +
                                  $"count(*) FILTER (WHERE u.\"Type\" = {(int)UserType.Contact}) AS \"TypeContact\", " +
                                  $"count(*) FILTER (WHERE u.\"Type\" = {(int)UserType.LDAP}) AS \"TypeLdap\" " +
                                  $"FROM public.\"Users\" u WHERE {customerCondition}";

        // Gender counts cover only Active and Banned users and use the wider supervisor condition,
        // so they can exceed the customer's own user total.
        string genderProjection = $"SELECT " +
                                  $"count(*) FILTER (WHERE u.\"Gender\" = {(int)Gender.None}) AS \"GenderNone\", " +
                                  $"count(*) FILTER (WHERE u.\"Gender\" = {(int)Gender.Male}) AS \"GenderMale\", " +
                                  $"count(*) FILTER (WHERE u.\"Gender\" = {(int)Gender.Female}) AS \"GenderFemale\" " +
                                  $"FROM public.\"Users\" u WHERE {notDeletedUserConditionTemplate} AND " +
                                  $"{supervisorCondition}";

        // Email counts exclude only deleted users, so any status other than Deleted is included.
        string emailProjection =
            "SELECT count(*) FILTER (WHERE c.\"IsConfirmed\" = false) AS \"EmailNotConfirmed\", " +
            "count(*) FILTER (WHERE c.\"IsConfirmed\" = true) AS \"EmailConfirmed\" " +
            "FROM public.\"Contacts\" c JOIN public.\"Users\" u ON u.\"ContactId\" = c.\"Id\" " +
            $"AND {notDeletedUserCondition} AND {customerCondition}";
        
        var query = "SELECT s.*, g.*, e.* " +
                    $"FROM ({statusProjection}) s CROSS JOIN ({genderProjection}) g CROSS JOIN ({emailProjection}) e";

        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        return await connection.QuerySingleAsync<UserAttributeCounters>(
                query)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Pages customers by id descending with their user counts, optionally filtered by title.
    /// </summary>
    public IEnumerable<CounterContainer<Customer>> GetCustomerFilter(ICollection<int> customerIds, int count, int offset, string like)
    {
        var customerCondition = string.Empty;
        var filterGlobal = new List<string>();

        if (customerIds.FastAny())
        {
            // The same id list restricts both the users counted in the subquery and the customer
            // rows returned.
            customerCondition = "WHERE u.\"CustomerId\" IN (" + customerIds.ToInJoin(_ => _.ToString(CultureInfo.InvariantCulture)) + ")";
            filterGlobal.Add("c.\"Id\" IN (" + customerIds.ToInJoin(_ => _.ToString(CultureInfo.InvariantCulture)) + ")");
        }

        if (!string.IsNullOrEmpty(like))
        {
            filterGlobal.Add("c.\"Title\" ILIKE :like");
        }

        // The LEFT JOIN keeps customers that have no users; for them usr.Count is NULL rather than
        // 0.
        var query = " SELECT usr.\"Count\", c.\"Id\", c.\"Title\"" +
                    " FROM public.\"Customers\" c " +
                    $" LEFT JOIN (SELECT u.\"CustomerId\", Count(*) as \"Count\" FROM public.\"Users\" u {customerCondition} GROUP BY u.\"CustomerId\") usr ON usr.\"CustomerId\" = c.\"Id\" {(filterGlobal.Any() ? "WHERE " + string.Join(" AND ", filterGlobal) : string.Empty)}" +
                    "  ORDER BY c.\"Id\" DESC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";
        using var connection = GetConnection();

        // Splitting on Id puts Count in the container and Id and Title in the Customer entity.
        return connection.Query<CounterContainer<Customer>, Customer, CounterContainer<Customer>>(query, (c, l) =>
            {
                c.Entity = l;
                return c;
            }, new { count, offset, like = $"%{like}%" },
            splitOn: "Id");
    }
}
