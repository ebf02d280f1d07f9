/*
 * Reads and writes roles and the user-role link table in PostgreSQL through Dapper. Each public
 * method opens its own connection from the base class and disposes it on return. Role reads start
 * from the shared _select text, and filters are added as WHERE conditions through
 * SqlHelper.GetWhere. The paged list, count and role-info queries share Conditions, which fills a
 * DynamicParameters object and can add a join to RoleUserRelations. Save and Update check the
 * permission role reference and name uniqueness before writing, and throw ApiException when a
 * check fails. Identifier lists go into the SQL text as comma-joined numbers, while most scalar
 * values are sent as named parameters.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;

namespace Storage.Dal.Postgre.Impl.Auth;

/// <summary>
/// Репозиторий
/// </summary>
public sealed class RoleRepository : RepositoryBase, IRoleRepository
{
    /// <summary>
    /// Base role select. The inner join to Customers with Status equal to the Active enum value
    /// means a role whose customer is missing or not active never comes back from a method built on
    /// this text. The trailing space lets callers append a JOIN or WHERE directly.
    /// </summary>
    private readonly string _select = $"SELECT r.\"Id\",r.\"Name\",r.\"Type\",r.\"CustomerId\",r.\"ParentId\",r.\"ExternalId\", " +
                                      $"r.\"Timestamp\", r.\"ChangeDate\", r.\"OwnerId\", r.\"Origin\", r.\"PermissionRoleId\" FROM public.\"Roles\" as r " +
                                      $"JOIN public.\"Customers\" as c ON c.\"Id\" = r.\"CustomerId\" AND c.\"Status\" = {(int)Server.Contracts.Models.CustomerStatus.Active} ";
    /// <summary>
    /// Count counterpart of _select with the same customer join, so GetCount counts the same row
    /// set that GetList pages over when both get the same conditions.
    /// </summary>
    private readonly string _selectCount = $"SELECT count(r.\"Id\") FROM public.\"Roles\" as r " +
                                            $"JOIN public.\"Customers\" as c ON c.\"Id\" = r.\"CustomerId\" AND c.\"Status\" = {(int)Server.Contracts.Models.CustomerStatus.Active} ";

    /// <summary>
    /// .ctor
    /// </summary>
    /// <param name="connectionProvider"> Провайдер подключения </param>
    public RoleRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Получить список всех ролей
    /// </summary>
    /// <returns> Список ролей </returns>
    public List<Server.Contracts.Models.Role> GetAll()
    {
        // The connection comes from RepositoryBase for the StorageServerConnection name given in
        // the constructor, and the using declaration disposes it when the method returns.
        using var conn = GetConnection();
        return conn.Query<Server.Contracts.Models.Role>(_select).ToList();
    }

    /// <summary>
    /// Получить список ролей
    /// </summary>
    /// <param name="ids"> Список идентификаторов </param>
    /// <returns> Список ролей </returns>
    public List<Server.Contracts.Models.Role> Get(ICollection<long> ids)
    {
        // An empty collection returns an empty list without a database call, because an IN list
        // with no items is not valid SQL.
        if (!ids.FastAny())
            return new List<Server.Contracts.Models.Role>(0);
        // Ids are written into the text, so {3, 7} becomes IN (3,7). The _select filter still
        // applies, so ids of roles under inactive customers are not returned.
        var sql = $"{_select}  WHERE r.\"Id\"  IN ({string.Join(",", ids)})";

        using var conn = GetConnection();
        return conn.Query<Server.Contracts.Models.Role>(sql).ToList();
    }

    /// <summary>
    /// Получить роль по ИД.
    /// </summary>
    /// <param name="id"> Идентификатор роли </param>
    /// <returns> Роль. </returns>
    public Server.Contracts.Models.Role GetByExternalId(string id)
    {
        // QueryFirstOrDefault returns null when no role of an active customer has this ExternalId.
        // There is no ORDER BY, so which row LIMIT 1 keeps among several matches is not defined.
        var sql = $"{_select} WHERE r.\"ExternalId\" = :id LIMIT 1";

        using var conn = GetConnection();
        return conn.QueryFirstOrDefault<Server.Contracts.Models.Role>(sql, new { id });
    }

    /// <summary>
    /// Получить роли
    /// </summary>
    /// <param name="user"> Пользователь </param>
    /// <returns> Список ролей пользователя </returns>
    public List<Server.Contracts.Models.Role> GetByUser(Server.Contracts.Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // The two conditions are joined with OR. The result holds the roles linked to the user,
        // plus every Service-type role of the user's customer, linked or not.
        var conditions = new List<string>();
        conditions.Add("r.\"Id\" IN "
                       + $"(SELECT rur.\"RoleId\" FROM public.\"RoleUserRelations\" as rur "
                       + " WHERE rur.\"UserId\"=:userId)");

        conditions.Add($"r.\"Type\" = :type AND \"CustomerId\"=:customerId");

        var sql = $"{_select} {SqlHelper.GetWhere(conditions, " OR ")} ";

        using var conn = GetConnection();        
        // The enum is cast to int to match the integer Type column. userId and customerId come
        // from the user object.
        var result = conn.Query<Server.Contracts.Models.Role>(sql, new {userId = user.Id, type = (int)Server.Contracts.Models.RoleType.Service, customerId = user.CustomerId}).ToList();

        // If the user holds any Administrator role, the Service roles are removed. For example,
        // [Administrator, Service, User] becomes [Administrator, User], while a user without
        // Administrator keeps the Service roles.
        if (result.Any(x => x.Type == Server.Contracts.Models.RoleType.Administrator))
        {
            result = result
                .Where(x => x.Type != Server.Contracts.Models.RoleType.Service)
                .ToList();
        }

        return result;
    }

    /// <summary>
    /// Получить ролей пользователей
    /// </summary>
    /// <param name="userIds">Список ИД пользователей </param>
    /// <param name="customerId">Идентификатор абонента</param>
    /// <returns>Список ролей</returns>
    public List<Server.Contracts.Models.Role> GetByUserIds(ICollection<long> userIds, int customerId)
    {
        if (!userIds.FastAny())
            return new List<Server.Contracts.Models.Role>(0);

        var conditions = new List<string>();
        // User ids are joined with ", " into the subquery's IN list. For example, {4, 9} gives IN
        // (4, 9).
        var ids = string.Join(", ", userIds);

        // Same OR shape as GetByUser, but for several users at once. The result does not say which
        // user holds which role. Service roles come from the single customerId argument, and no
        // Administrator filtering is done.
        conditions.Add("r.\"Id\" IN "
                       + $"(SELECT rur.\"RoleId\" FROM public.\"RoleUserRelations\" as rur "
                       + $" WHERE rur.\"UserId\"IN ({ids}))");

        conditions.Add($"r.\"Type\" = :type AND \"CustomerId\"=:customerId");

        var sql = $"{_select} {SqlHelper.GetWhere(conditions, " OR ")} ";

        using var conn = GetConnection();

        return conn.Query<Server.Contracts.Models.Role>(sql, new { type = (int)Server.Contracts.Models.RoleType.Service, customerId }).ToList();
    }

    /// <summary>
    /// Получить ролей пользователей
    /// </summary>
    /// <param name="userIds"> IДпользователей </param>
    /// <returns> Список ролей </returns>
    public IEnumerable<RoleUserRelation> GetRoleUserRelations(ICollection<long> userIds)
    {
        if (!userIds.FastAny())
            return new List<RoleUserRelation>(0);

        // Returns raw link rows, so a user with three roles gives three rows.
        var sql = "SELECT \"UserId\",\"RoleId\" " +
                  $" FROM public.\"RoleUserRelations\" WHERE \"UserId\"  IN({string.Join(",", userIds)});";

        using var conn = GetConnection();

        // Dapper buffers Query results by default, so the rows are read into memory before the
        // connection is disposed at return.
        return conn.Query<RoleUserRelation>(sql);
    }

    /// <summary>
    /// Сохранить роль пользователя
    /// </summary>
    /// <param name="role"> Роль </param>
    /// <returns> Роль с идентификатором </returns>
    public Server.Contracts.Models.Role Save(Server.Contracts.Models.Role role)
    {
        ArgumentNullException.ThrowIfNull(role);

        // Runs before any SQL is chosen, on its own connection. A PermissionRoleId with no
        // matching row stops the save with error 51001.
        ValidatePermissionRole(role);

        // INSERT with RETURNING "Id", so ExecuteScalar gives the new key. Timestamp and ChangeDate
        // are not listed and are left to the table.
        var sql = @"INSERT INTO public.""Roles""(""Name"",""Type"",""CustomerId"",""ParentId"",""ExternalId"",""OwnerId"",""Origin"",""PermissionRoleId"") " +
                  @"VALUES(:Name,:Type,:CustomerId,:ParentId,:ExternalId,:OwnerId,:Origin,:PermissionRoleId)  RETURNING ""Id"";";

        // A positive Id switches to UPDATE. Unlike Update, this statement also writes Type,
        // ExternalId and Origin, and it leaves ChangeDate unchanged.
        if (role.Id > 0)
        {
            sql = @"UPDATE public.""Roles"" SET ""Name""=:Name,""Type""=:Type,""CustomerId""=:CustomerId,""ParentId""=:ParentId," +
                  @"""ExternalId""=:ExternalId,""OwnerId""=:OwnerId, ""Origin""=:Origin, ""PermissionRoleId""=:PermissionRoleId WHERE ""Id""=:id";
        }

        using var conn = GetConnection();
        // The uniqueness check runs on the same connection before the write, with useStoredScope
        // false, so the incoming Type, Origin and ExternalId decide whether the name rule applies.
        ValidateUniqueName(role, conn);

        // For the UPDATE branch, the statement returns no row, so res is 0. It is ignored below
        // because the Id is already set.
        var res = conn.ExecuteScalar<int>(sql, new
        {
            Name = role.Name,
            Type = role.Type,
            CustomerId = role.CustomerId,
            Id = role.Id,
            ExternalId = role.ExternalId,
            ParentId = role.ParentId,
            OwnerId = role.OwnerId,
            PermissionRoleId = role.PermissionRoleId,
            Origin = (int)role.Origin
        });

        // Only a new role (Id 0) takes the generated key. For example, an insert returning 57
        // leaves role.Id at 57.
        if (role.Id == 0)
        {
            role.Id = res;
        }

        return role;
    }

    /// <summary>
    /// Добавить роль пользователю
    /// </summary>
    /// <param name="userId"> Идентификатор пользователя </param>
    /// <param name="roleId"> Идентификатор роли </param>
    public void AddUserRole(long userId, long roleId)
    {
        using var conn = GetConnection();

        // INSERT … SELECT … WHERE NOT EXISTS makes a repeated call for the same pair add nothing,
        // so callers need not check for the link first.
        conn.Execute(@"INSERT INTO public.""RoleUserRelations""(""RoleId"",""UserId"") SELECT :RoleId,:UserId WHERE NOT EXISTS(SELECT ""Id"" FROM public.""RoleUserRelations"" " +
                     @" WHERE ""RoleId""=:RoleId AND ""UserId""=:UserId )", new { userId, roleId });
    }

    /// <summary>
    /// Получить идентификаторы пользователей для роли
    /// </summary>
    /// <param name="roleId"> Идентификатор роли </param>
    /// <returns> Коллекция идентификаторов пользователей </returns>
    public ICollection<long> GetUserIds(long roleId)
    {
        using var conn = GetConnection();

        // Returns the users directly linked to the role. ToArray below fills the collection before
        // the connection closes.
        var ids = conn.Query<long>($"SELECT \"UserId\" FROM public.\"RoleUserRelations\" WHERE \"RoleId\"=:roleId;",
            new { roleId });

        return ids.ToArray();
    }

    /// <summary>
    /// Получить пользователей для ролей
    /// </summary>
    /// <param name="roleIds"> идентификаторы ролей </param>
    /// <returns> Коллекция идентификаторов пользователей </returns>
    public List<long> GetUserIds(ICollection<long> roleIds)
    {
        // Role ids are written into the IN list. A user linked to several of the given roles
        // appears once per link.
        var sqlIn = $"({string.Join(",", roleIds)})";
        var sql = $"SELECT \"UserId\" FROM public.\"RoleUserRelations\" WHERE \"RoleId\" IN {sqlIn};";

        using var conn = GetConnection();
        return conn.Query<long>(sql).ToList();
    }

    /// <summary>
    /// Удалить роль пользователю
    /// </summary>
    /// <param name="userId"> идентификатор пользователя </param>
    /// <param name="roleId"> идентификатор роли </param>
    public void DeleteUserRole(long userId, long roleId)
    {
        using var conn = GetConnection();

        // Removes one user-role pair. If no such link exists, nothing changes and no error is
        // raised.
        conn.Execute($"DELETE FROM public.\"RoleUserRelations\" WHERE \"UserId\" = :userId AND \"RoleId\" =:roleId",
            new { userId = userId, roleId = roleId });
    }

    /// <summary>
    /// Получить роли по идентификаторам заказчиков
    /// </summary>
    /// <param name="customerIds"> внутренние идентификаторы заказчика</param>
    /// <param name="like">строка поиска</param>
    /// <param name="type">тип группы для поиска</param>
    /// <returns> список ролей </returns>
    public List<Server.Contracts.Models.Role> GetByCustomer(ICollection<int> customerIds, string like, Server.Contracts.Models.RoleType? type = null)
    {
        // With no customer ids, an empty list is returned without a query.
        if (!customerIds.FastAny())
            return new List<Server.Contracts.Models.Role>(0);

        var conditionStrings = new List<string>();
        var parameters = new DynamicParameters();
        // Customer ids go into the text, while the search string and type are bound through
        // DynamicParameters.
        conditionStrings.Add("r.\"CustomerId\"IN (" + string.Join(",", customerIds) + ")");

        if (!string.IsNullOrEmpty(like))
        {
            conditionStrings.Add("r.\"Name\" ILIKE :like");
            // The search string is wrapped for substring matching, and ILIKE ignores case. For
            // example, "adm" becomes "%adm%" and matches "Administrators". Any % or _ typed by the
            // caller also acts as a wildcard.
            var likeWithPercents = $"%{like}%";
            parameters.Add(":like", likeWithPercents);
        }

        if (type != null)
        {
            conditionStrings.Add("r.\"Type\"=:type");
            // The optional type is bound as its int value. When it is null, roles of every type
            // are returned.
            parameters.Add(":type", (int)type);
        }

        // All conditions are combined with AND, and the result is sorted by role name.
        var sql = $"{_select} {SqlHelper.GetWhere(conditionStrings, " AND ")} ORDER BY r.\"Name\"";

        using var connection = GetConnection();
        return connection.Query<Server.Contracts.Models.Role>(sql, parameters).ToList();
    }

    /// <summary>
    /// Получить роли пользователя
    /// </summary>
    /// <param name="options"> Условия фильтра </param>
    /// <returns> Список ролей </returns>
    public IEnumerable<Server.Contracts.Models.Role> GetList(RoleListOptionsExtended options)
    {
        ArgumentNullException.ThrowIfNull(options);
        DynamicParameters parameters = new DynamicParameters();
        // Conditions adds :offset and :count plus the filter parameters, and it returns through
        // join the extra JOIN text that is needed when user ids are given.
        var conditions = Conditions(options, parameters, out var join);
        // Paging happens after sorting by Name. For example, Offset 40 and Count 20 return the
        // 41st to 60th roles.
        string sql = $"{_select} {join} {SqlHelper.GetWhere(conditions, " AND ")} ORDER BY \"Name\"  LIMIT :count OFFSET :offset";

        using var connection = GetConnection();
        return connection.Query<Server.Contracts.Models.Role>(sql, parameters);
    }

    /// <summary>
    /// Получить количество ролей 
    /// </summary>
    /// <param name="options"> Условия фильтра </param>
    /// <returns> Количество ролей </returns>
    public int GetCount(RoleListOptionsExtended options)
    {
        ArgumentNullException.ThrowIfNull(options);

        DynamicParameters parameters = new DynamicParameters();
        var conditions = Conditions(options, parameters, out var join);
        // Uses the same conditions and join as GetList, but with _selectCount and no ORDER BY or
        // paging, so the total matches the rows GetList pages through.
        var sql = $"{_selectCount} {join} {SqlHelper.GetWhere(conditions, " AND ")}";

        using var connection = GetConnection();
        return connection.ExecuteScalar<int>(sql, new
        {
            createfrom = options.CreateFrom,
            createto = options.CreateTo,
            changefrom = options.ChangeFrom,
            changeto = options.ChangeTo,
            like = "%" + options.Query + "%"
        });
    }

    /// <summary>
    /// Получить информацию о ролях
    /// </summary>
    /// <param name="request">Запрос</param>
    /// <returns>Список ответов</returns>
    public IEnumerable<RoleInfo> GetRoleInfo(RoleListOptionsExtended request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A Count of 0 defaults to 20. The value is written back into the request object, so the
        // caller sees the change.
        if (request.Count == 0)
        {
            request.Count = 20;
        }

        var sortOrder = "";
        var sortField = "r.\"Id\"";

        // Only SortOrder 1 sorts descending. Any other value leaves sortOrder empty, which
        // PostgreSQL treats as ascending.
        if (request.SortOrder == 1)
        {
            sortOrder = "DESC";
        }

        // Maps the requested field to a column. A value not listed keeps the default r."Id".
        // UserCount sorts by the subquery column.
        switch (request.SortField)
        {
            case RoleSortField.Id:
                sortField = "r.\"Id\"";
                break;
            case RoleSortField.Name:
                sortField = "r.\"Name\"";
                break;
            case RoleSortField.DateOfCreate:
                sortField = "r.\"Timestamp\"";
                break;
            case RoleSortField.ChangeDate:
                sortField = "r.\"ChangeDate\"";
                break;
            case RoleSortField.UserCount:
                sortField = "gr.UserCount";
                break;
        }

        DynamicParameters parameters = new DynamicParameters();             
        var conditions = Conditions(request, parameters, out var join);

        // The inner join to the per-role count of users with Status 1 or 2 drops roles that have
        // no such users. This query has no Customers join, so it is not limited to active
        // customers the way _select is. Offset and Count are written in as numbers.
        var sql = "SELECT " +
                  "r.\"Id\", " +
                  "r.\"Name\"," +
                  "r.\"Timestamp\" as DateOfCreate, " +
                  "r.\"OwnerId\", " +
                  "gr.UserCount " +
                  "FROM public.\"Roles\" r " +
                  " JOIN (" +
                  "\tSELECT rur.\"RoleId\", Count(*) AS UserCount " +
                  "\t\tFROM public.\"RoleUserRelations\" rur " +
                  "\t\tJOIN public.\"Users\" u ON u.\"Id\" = rur.\"UserId\" " +
                  "\t\tWHERE u.\"Status\" IN (1,2) " +
                  "\t\tGROUP BY rur.\"RoleId\") gr ON gr.\"RoleId\" = r.\"Id\" " +
                  "  " + join + "  " +
                  (conditions.FastAny() ? "WHERE " + string.Join(" AND ", conditions) : string.Empty) + " " +
                  $"ORDER BY {sortField} {sortOrder} " +
                  " " + $"OFFSET {request.Offset} ROWS FETCH NEXT {request.Count} ROWS ONLY";

        using var conn = GetConnection();
        // ToList reads every row before the connection is disposed.
        return conn.Query<RoleInfo>(sql, parameters).ToList();
    }

    /// <summary>
    /// Условия фильтра
    /// </summary>
    /// <param name="request"> Параметры запроса </param>
    /// <param name="p"> Параметры для запроса </param>
    /// <param name="join"> Соединения </param>
    /// <returns> Условия фильтра </returns>
    private static List<string> Conditions(RoleListOptionsExtended request, DynamicParameters p, out string join)
    {
        // Offset and count are always added, even for queries that do not use them. Dapper removes
        // the leading colon from DynamicParameters names, so ":count" binds to :count in the SQL.
        p.Add(":offset", request.Offset);
        p.Add(":count", request.Count);
        var conditionStrings = new List<string>();
        join = string.Empty;

        if (request.Types.FastAny())
        {
            // Enum types are written as their int values. For example, [User, Service] becomes IN
            // (x,y) with the numeric values of those members.
            conditionStrings.Add("r.\"Type\" IN (" + string.Join(",", request.Types.Select(x => (int)x)) + ")");
        }

        if (request.ParentIds.FastAny())
        {
            conditionStrings.Add("r.\"ParentId\" IN (" + string.Join(",", request.ParentIds) + ")");
        }

        // User ids need the link table, so the JOIN text is returned through join. A role linked
        // to several of the listed users yields one row per link.
        if (request.UserIds.FastAny())
        {
            join = "JOIN public.\"RoleUserRelations\" ur ON ur.\"RoleId\" = r.\"Id\" ";
            conditionStrings.Add("ur.\"UserId\" IN (" + string.Join(", ", request.UserIds) + ")");
        }

        // Applies only when both bounds are set, and both bounds are strict. For example,
        // FromRange 2 and ToRange 5 keep roles with 3 or 4 users. The condition refers to the gr
        // alias defined by the user-count subquery in GetRoleInfo and GetRoleInfoCount.
        if (request.FromRange.HasValue && request.ToRange.HasValue)
            conditionStrings.Add($"gr.UserCount > {request.FromRange.Value} AND gr.UserCount < {request.ToRange.Value}");

        // All date bounds are strict comparisons. A role created exactly at CreateFrom or CreateTo
        // is excluded.
        if (request.CreateFrom.HasValue)
        {
            conditionStrings.Add("r.\"Timestamp\" > :createfrom");
            p.Add(":createfrom", request.CreateFrom);
        }

        if (request.CreateTo.HasValue)
        {
            conditionStrings.Add("r.\"Timestamp\" < :createto");
            p.Add(":createto", request.CreateTo);
        }

        if (request.ChangeFrom.HasValue)
        {
            conditionStrings.Add("r.\"ChangeDate\" > :changefrom");
            p.Add(":changefrom", request.ChangeFrom);
        }

        if (request.ChangeTo.HasValue)
        {
            conditionStrings.Add("r.\"ChangeDate\" < :changeto");
            p.Add(":changeto", request.ChangeTo);
        }

        // Case-insensitive substring match on the role name, bound as %Query%.
        if (!string.IsNullOrEmpty(request.Query))
        {
            conditionStrings.Add("r.\"Name\" ILIKE :like");
            p.Add(":like", "%" + request.Query + "%");
        }

        if (request.CustomerIds.FastAny())
        {
            // Invariant culture keeps the digits free of culture-specific formatting when they are
            // written into the SQL.
            conditionStrings.Add($"r.\"CustomerId\" IN ({request.CustomerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
        }

        if (request.SkipIds.FastAny())
        {
            // Excludes the listed role ids from the result.
            conditionStrings.Add($"r.\"Id\" NOT IN ({request.SkipIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
        }

        return conditionStrings;
    }

    /// <summary>
    /// Получить количество ролей
    /// </summary>
    /// <param name="request"> Параметры запроса </param>
    /// <returns> Количество ролей </returns>
    public int GetRoleInfoCount(RoleListOptionsExtended request)
    {
        ArgumentNullException.ThrowIfNull(request);

        DynamicParameters parameters = new DynamicParameters();
        var conditions = Conditions(request, parameters, out var join);
        // Repeats GetRoleInfo's join to the user-count subquery, so the count covers the same rows
        // before paging, including the drop of roles with no active users.
        var sql = "SELECT Count(*)" +
                  "\tFROM public.\"Roles\" r " +
                  " JOIN (" +
                  "\tSELECT rur.\"RoleId\", Count(*) AS UserCount " +
                  "\t\tFROM public.\"RoleUserRelations\" rur " +
                  "\t\tJOIN public.\"Users\" u ON u.\"Id\" = rur.\"UserId\" " +
                  "\t\tWHERE u.\"Status\" IN (1,2) " +
                  "\t\tGROUP BY rur.\"RoleId\") gr ON gr.\"RoleId\" = r.\"Id\" " +
                  join + " " +
                  (conditions.FastAny() ? "WHERE " + string.Join(" AND ", conditions) : string.Empty);
        
        using var conn = GetConnection();
        // COUNT(*) always returns exactly one row, so First cannot fail on an empty result.
        return conn.Query<int>(sql, parameters).First();
    }

    /// <summary>
    /// Добавить пользователю коллекцию ролей
    /// </summary>
    /// <param name="userId">идентификатор пользователя</param>
    /// <param name="roleIds">коллекция идентификаторов ролей</param>
    public void AddUserRole(long userId, ICollection<long> roleIds)
    {
        ArgumentNullException.ThrowIfNull(roleIds);

        using var conn = GetConnection();
        // Sends one idempotent insert per role on a shared connection, with no transaction. Rows
        // inserted before a failure stay in place.
        foreach (var i in roleIds)
        {
            conn.Execute(
                @"INSERT INTO public.""RoleUserRelations""(""RoleId"",""UserId"") SELECT :RoleId,:UserId WHERE NOT EXISTS(SELECT ""Id"" FROM public.""RoleUserRelations"" " +
                @" WHERE ""RoleId""=:RoleId AND ""UserId""=:UserId )",
                new { UserId = userId, RoleId = i }, commandType: CommandType.Text);
        }
    }

    /// <summary>
    /// Пакетно добавить связки пользователей и ролей.
    /// </summary>
    /// <param name="userIds">Идентификаторы пользователей.</param>
    /// <param name="roleIds">Идентификаторы ролей, соответствующие пользователям по позиции.</param>
    public void AddUserRoles(IReadOnlyCollection<long> userIds, IReadOnlyCollection<long> roleIds)
    {
        ArgumentNullException.ThrowIfNull(userIds);
        ArgumentNullException.ThrowIfNull(roleIds);

        // Users and roles are paired by position, so both collections must have the same length.
        if (userIds.Count != roleIds.Count)
        {
            throw new ArgumentException("Количество пользователей и ролей должно совпадать.");
        }

        // Empty input returns before a connection is opened.
        if (userIds.Count == 0)
        {
            return;
        }

        // unnest over the two arrays pairs them by index. For example, users [1,1,2] and roles
        // [10,11,10] give (1,10), (1,11) and (2,10). NOT EXISTS skips pairs that are already
        // stored.
        const string sql = "INSERT INTO public.\"RoleUserRelations\"(\"RoleId\",\"UserId\")\n"
                           + "SELECT source.\"RoleId\", source.\"UserId\"\n"
                           + "FROM unnest(:userIds::bigint[], :roleIds::bigint[]) AS source(\"UserId\",\"RoleId\")\n"
                           + "WHERE NOT EXISTS (\n\tSELECT 1 FROM public.\"RoleUserRelations\" relation\n"
                           + "\tWHERE relation.\"RoleId\"=source.\"RoleId\" AND relation.\"UserId\"=source.\"UserId\");";

        using var conn = GetConnection();
        // The collections are copied to long arrays so that they bind to the :userIds::bigint[]
        // and :roleIds::bigint[] array parameters in one round trip.
        conn.Execute(sql, new { userIds = userIds.ToArray(), roleIds = roleIds.ToArray() });
    }

    /// <summary>
    /// Удалить роль
    /// </summary>
    /// <param name="ids">Идентификаторы роли</param>
    public void Delete(ICollection<long> ids)
    {
        var id = ids.ToArray();
        // One command text holds three statements, which remove the roles, their user links and
        // their access-right rows for the same id list.
        var sql = $"DELETE FROM public.\"Roles\" WHERE \"Id\" IN ({string.Join(",", id)}); " +
                  $"DELETE FROM public.\"RoleUserRelations\" WHERE \"RoleId\" IN ({string.Join(",", id)}); " +
                  $"DELETE FROM public.\"RoleAccessRights\" WHERE \"RoleId\" IN ({string.Join(",", id)});";

        using var connection = GetConnection();
        connection.Execute(sql);
    }

    /// <summary>
    /// Обновить роля
    /// </summary>
    /// <param name="role">Роль</param>
    public void Update(Server.Contracts.Models.Role role)
    {
        ArgumentNullException.ThrowIfNull(role);

        ValidatePermissionRole(role);

        // Sets ChangeDate to now() and leaves Type, ExternalId and Origin as stored.
        const string sql = "UPDATE public.\"Roles\" SET \"Name\" = :Name, \"ParentId\" =:ParentId, \"ChangeDate\" = now(), \"OwnerId\"=:OwnerId, \"CustomerId\"=:customerId, \"PermissionRoleId\"=:PermissionRoleId " +
                           " WHERE \"Id\" = :Id";

        using var connection = GetConnection();
        // useStoredScope is true because this statement does not write Type, Origin or ExternalId,
        // so the stored values decide whether the name rule applies.
        ValidateUniqueName(role, connection, true);
        // The role object itself supplies the parameters, and Dapper matches its properties to the
        // names in the SQL.
        connection.Execute(sql, role);
    }


    /// <summary>
    /// Проверяет уникальность рабочих имен пользовательских ролей.
    /// </summary>
    /// <param name="role">Роль</param>
    /// <param name="connection">Подключение к БД</param>
    /// <param name="useStoredScope">Признак использования сохраненных региона и робота</param>
    private static void ValidateUniqueName(Server.Contracts.Models.Role role, IDbConnection connection, bool useStoredScope = false)
    {
        // The target CTE takes the scope fields from the stored row (Update) or from the incoming
        // values (Save). The LEFT JOIN from the seed row keeps one target row even when the Id is
        // new. The rule applies only to local User roles with an empty or null ExternalId. A clash
        // is another such role with the same customer (IS NOT DISTINCT FROM treats two nulls as
        // equal) and an exactly equal, case-sensitive name. The inner NOT EXISTS lets a role that
        // already holds this exact key keep it. For example, if roles 5 and 9 are both "Sales" for
        // customer 1, saving 9 as "Sales" passes, but renaming role 12 to "Sales" throws.
        var sql = @"WITH target AS (
	SELECT
		CASE WHEN :UseStoredScope THEN stored.""Type"" ELSE :Type END AS ""Type"",
		CASE WHEN :UseStoredScope THEN stored.""Origin"" ELSE :Origin END AS ""Origin"",
		CASE WHEN :UseStoredScope THEN stored.""ExternalId"" ELSE :ExternalId END AS ""ExternalId""
	FROM (SELECT 1) seed
	LEFT JOIN public.""Roles"" stored ON stored.""Id"" = :Id)
SELECT EXISTS (
	SELECT 1 FROM public.""Roles"" duplicate CROSS JOIN target
	WHERE duplicate.""Id"" <> :Id
		AND duplicate.""CustomerId"" IS NOT DISTINCT FROM :CustomerId
		AND duplicate.""Name"" = :Name
		AND target.""Type"" = :UserType AND target.""Origin"" = :LocalOrigin
		AND COALESCE(target.""ExternalId"", '') = ''
		AND duplicate.""Type"" = :UserType AND duplicate.""Origin"" = :LocalOrigin
		AND COALESCE(duplicate.""ExternalId"", '') = ''
		-- Старые дубли допускают обновление прав, родителя и владельца без смены ключа.
		AND NOT EXISTS (
			SELECT 1 FROM public.""Roles"" current
			WHERE current.""Id"" = :Id
				AND current.""CustomerId"" IS NOT DISTINCT FROM :CustomerId
				AND current.""Name"" = :Name
				AND current.""Type"" = :UserType AND current.""Origin"" = :LocalOrigin
				AND COALESCE(current.""ExternalId"", '') = ''))";

        // The enums are passed as ints so they compare with the integer columns and with the
        // UserType and LocalOrigin constants.
        var exists = connection.ExecuteScalar<bool>(sql, new
        {
            role.Id,
            role.CustomerId,
            role.Name,
            role.ExternalId,
            Type = (int)role.Type,
            Origin = (int)role.Origin,
            UseStoredScope = useStoredScope,
            UserType = (int)Server.Contracts.Models.RoleType.User,
            LocalOrigin = (int)Server.Contracts.ItemOrigin.Local
        });

        // A clash is reported as BadRequest with code 51004.
        if (exists)
        {
            throw new Server.Common.Exceptions.ApiException(Server.Common.Consts.ApiStatusCode.BadRequest, 51004, "Группа с таким названием уже существует в выбранной организации.");
        }
    }

    /// <summary>
    /// Проверяет ссылку пользовательской роли на администраторский PermissionRole.
    /// </summary>
    /// <param name="role">Проверяемая роль.</param>
    private void ValidatePermissionRole(Server.Contracts.Models.Role role)
    {
        // Without a PermissionRoleId, nothing is checked.
        if (!role.PermissionRoleId.HasValue)
        {
            return;
        }

        // Uses its own connection, separate from the one the caller later writes on.
        using var connection = GetConnection();
        var exists = connection.ExecuteScalar<bool>(@"SELECT EXISTS(SELECT 1 FROM public.""PermissionRoles"" WHERE ""Id"" = :permissionRoleId)",
            new { permissionRoleId = role.PermissionRoleId.Value });

        if (!exists)
        {
            // A reference with no row in PermissionRoles is reported as BadRequest with code
            // 51001.
            throw new Server.Common.Exceptions.ApiException(Server.Common.Consts.ApiStatusCode.BadRequest, 51001, "PermissionRole не найден.");
        }
    }

    /// <summary>
    /// Получить количество пользователей по типам групп
    /// </summary>
    /// <param name="customerIds"> идентификаторы абонентов </param>
    /// <returns> количество пользователей по типу группы </returns>
    public IEnumerable<Server.Contracts.Models.CounterContainer<Server.Contracts.Models.RoleType>> GetRoleTypesWithUsersCount(ICollection<int> customerIds)
    {
        using var connection = GetConnection();
        // The IS NOT NULL condition on the LEFT-joined link keeps only roles with at least one
        // link. count(1) then counts link rows per role type.
        var conditions = new List<string> { "rr.\"Id\" IS NOT NULL" };
        // Reuses the collection if it is already an array. An empty collection adds no customer
        // filter, so roles of all customers are counted.
        var ids = customerIds as int[] ?? customerIds.ToArray();

        if (ids.FastAny())
        {
            conditions.Add($"r.\"CustomerId\" IN ({ids.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
        }

        var sql = @" SELECT count(1) as Count,r.""Type"" as Entity FROM " +
                   @"  public.""Roles"" r LEFT JOIN public.""RoleUserRelations"" rr ON r.""Id"" = rr.""RoleId""" +
                  $@" LEFT JOIN public.""Users"" u ON u.""Id"" = rr.""UserId"" AND u.""Status"" <> {(int)Server.Contracts.Models.UserStatus.Disabled}" +
                  $@" {SqlHelper.GetWhere(conditions, " AND ")}  GROUP BY r.""Type""";

        return connection.Query<Server.Contracts.Models.CounterContainer<Server.Contracts.Models.RoleType>>(sql).ToList();
    }

    
    /// <summary>
    /// Удалить роли абонента
    /// </summary>
    /// <param name="customerId"> Идентификатор абонента</param>
    public void DeleteByCustomer(int customerId)
    {
        // Removes only the customer's Roles rows. Unlike Delete, this does not touch
        // RoleUserRelations or RoleAccessRights.
        var sql =  @"DELETE FROM public.""Roles"" WHERE ""CustomerId"" = :customerId";

        using var conn = GetConnection();
        conn.Execute(sql, new{customerId});
    }

    /// <summary>
    /// получить количество пользователей по ролям 
    /// </summary>
    /// <param name="ids">коллекция идентификаторов ролей</param>
    /// <param name="customerIds">коллекция идентификаторов абонентов</param>
    /// <returns>список с количеством пользователей для каждой роли</returns>
    public IEnumerable<Server.Contracts.Models.CounterContainer<long>> GetUsersCountByRole
        (ICollection<long> ids, ICollection<int> customerIds)
    {
        var cut = string.Empty;
        // The customer filter checks the user's CustomerId, not the role's, and sits in the inner
        // join's ON clause, so it drops users from other customers.
        var cid = customerIds as int[] ?? customerIds.ToArray();

        if (cid.FastAny())
            cut = $@"AND u.""CustomerId"" IN ({cid.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})";

        // Counts users who are not Disabled per requested role. Roles with no such user produce no
        // row instead of a zero count.
        var sql = @"SELECT Count(r.""Id"") as Count, r.""Id"" as Entity FROM public.""Roles"" r" +
                 @" JOIN public.""RoleUserRelations"" rr ON r.""Id"" = rr.""RoleId"" " +
                 @" JOIN public.""Users"" u ON u.""Id"" = rr.""UserId"" " + cut + " " +
                 $@"WHERE r.""Id"" IN ({ids.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))}) AND u.""Status"" <> {(int)Server.Contracts.Models.UserStatus.Disabled} " +
                 @"GROUP BY r.""Id""";

        using var conn = GetConnection();
        return conn.Query<Server.Contracts.Models.CounterContainer<long>>(sql);
    }

    public IEnumerable<Server.Contracts.Models.RoleWithCounter> GetRolesWithUsersCount(
        int? customerId,
        ICollection<long> ids,
        string like = null)
    {
        // The role columns come from the joined Roles row, and Count is the number of link rows
        // per role from the subquery, so a role with no links gets 0.
        using var connection = GetConnection();

        var sql = @"SELECT gr.""Count"", rol.""Name"", rol.""Id"", rol.""ParentId"",rol.""Timestamp"",rol.""ChangeDate"", rol.""CustomerId"", rol.""Type"",rol.""OwnerId"", rol.""PermissionRoleId"" " +
                  @"FROM(SELECT SUM(case when rr.""RoleId"" IS NULL then 0 else 1 end) as ""Count"", r.""Id"" FROM public.""Roles"" r LEFT JOIN public.""RoleUserRelations"" rr " +
                  @" ON r.""Id"" = rr.""RoleId"" LEFT JOIN public.""Users"" u ON u.""Id"" = rr.""UserId"" GROUP BY r.""Id"", rr.""RoleId"") gr " +
                  @"JOIN public.""Roles"" rol ON rol.""Id"" = gr.""Id""";
        var conditions = new List<string>();

        if (customerId.HasValue)
        {
            // customerId is bound as a parameter. When it is null, the condition is not added, and
            // the unused null parameter is harmless.
            conditions.Add(@"rol.""CustomerId"" = :CustomerId ");
        }

        if (ids.FastAny())
        {
            // Role ids are written into the IN list, and all conditions are combined with AND
            // below.
            conditions.Add(@"rol.""Id"" IN (" + string.Join(",", ids) + ")");
        }

        if (!string.IsNullOrEmpty(like))
        {
            conditions.Add(@"rol.""Name"" ILIKE :like");
        }

        if (conditions.FastAny())
        {
            sql += SqlHelper.GetWhere(conditions,  " AND ");
        }

        // The search pattern is always bound, but it is only referenced when like is non-empty, so
        // the "%%" built for a null like is never used.
        var search = "%" + like + "%";

        return connection.Query<Server.Contracts.Models.RoleWithCounter>(sql, new { CustomerId = customerId, like = search }).ToList();
    }

    /// <summary>
    /// Удалить роли пользователя
    /// </summary>
    /// <param name="userId"> идентификатор пользователя </param>
    /// <param name="ids"> идентификаторы ролей </param>
    public void DeleteUserRole(long userId, ICollection<long> ids)
    {
        // An empty id collection returns without a query, because an empty IN list is not valid
        // SQL.
        if (!ids.FastAny())
            return;

        // Removes only the listed links of this user. Role ids that are not linked are ignored.
        var sql = $"DELETE FROM public.\"RoleUserRelations\" WHERE \"UserId\" = :userId AND \"RoleId\" IN ({ids.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})";

        using var conn = GetConnection();
        conn.Execute(sql, new { userId });
    }
}
