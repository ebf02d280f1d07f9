using System.Data;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entites;
using Storage.Server.Dal.Auth.Entities;
using Models = Storage.Server.Contracts.Models;
using UserData = Storage.Server.Dal.Auth.UserData;
using UserSortField = Storage.Server.Dal.Auth.Entities.UserSortField;

namespace Storage.Dal.Postgre.Impl.Auth;

/// <summary>
/// Users with their contact, after the SQL Server UserRepository (011): the same select list and
/// mapping through <see cref="EntityMappingHelper.MapToUser"/>, lists of ids sent as arrays.
/// Delete is a soft delete (status Blocked), and the login, email and phone lookups and the lists
/// without a status filter leave blocked users out.
/// </summary>
public sealed class UserRepository : RepositoryBase, IUserRepository
{
    // Lazy: the role service is built from repositories itself, so it is resolved on first use.
    private readonly Lazy<IRoleService> _roleService;

    public UserRepository(IConnectionProvider connectionProvider, Lazy<IRoleService> roleService)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
        _roleService = roleService;
    }

    /// <summary>
    /// Shared select list; the contact join is LEFT, so a user with no contact still comes back.
    /// </summary>
    private const string SelectConts = @"SELECT u.""Id"",u.""CustomerId"",u.""ContactId"",u.""PhotoId"",u.""Status"",
        u.""Login"",c.""Login"" AS ""ContactLogin"",u.""PasswordHash"",u.""Name"",u.""Type"",c.""Jid"",c.""Json"",
        c.""Type"" AS ""ContactType"",c.""FullName"",c.""FirstName"",c.""Surname"",c.""MiddleName"",c.""Email"",
        c.""BirthDate"",c.""ImageId"",c.""Notes"",c.""ArchivedDate"",c.""State"" AS ""ContactState"",c.""ExternalId"",
        c.""PhoneNumber"",u.""Timestamp"",u.""Modified"",u.""Gender"",c.""Address"",c.""IsConfirmed"",u.""Culture""
        FROM public.""Users"" u LEFT JOIN public.""Contacts"" c ON c.""Id""=u.""ContactId"" ";

    private static readonly string NotBlocked = $@"u.""Status"" <> {(int)UserStatus.Blocked}";

    public DateTime? GetMaxDate()
    {
        using var con = GetConnection();
        return con.ExecuteScalar<DateTime?>(@"SELECT MAX(""Timestamp"") FROM public.""Users""");
    }

    public List<long> GetAll()
    {
        using var con = GetConnection();
        return con.Query<long>(@"SELECT ""Id"" FROM public.""Users""").ToList();
    }

    public List<ShortUser> GetUsersByCustomers(ICollection<int> customerIds)
    {
        if (!customerIds.FastAny())
        {
            return new List<ShortUser>(0);
        }

        using var con = GetConnection();
        return con.Query<ShortUser>(@"SELECT u.""Id"",u.""CustomerId"",u.""ContactId"" FROM public.""Users"" u WHERE u.""CustomerId"" = ANY(:customerIds)",
            new { customerIds = customerIds.ToArray() }).ToList();
    }

    /// <summary>
    /// Each non-empty value is matched both as a login and as a contact email or phone, and all
    /// conditions are joined with OR, so one value can find several users. With no value given
    /// nothing is found.
    /// </summary>
    public List<Models.User> TryFound(string login, string email = null, string phone = null)
    {
        var conditions = new List<string>(6);
        if (!string.IsNullOrEmpty(login))
        {
            conditions.Add(@"u.""Login""=:login");
            conditions.Add(@"u.""ContactId"" IN (SELECT c2.""Id"" FROM public.""Contacts"" AS c2 WHERE c2.""Email""=:login OR c2.""PhoneNumber""=:login)");
        }
        if (!string.IsNullOrEmpty(email))
        {
            conditions.Add(@"u.""Login""=:email");
            conditions.Add(@"u.""ContactId"" IN (SELECT c2.""Id"" FROM public.""Contacts"" AS c2 WHERE c2.""Email""=:email OR c2.""PhoneNumber""=:email)");
        }
        if (!string.IsNullOrEmpty(phone))
        {
            conditions.Add(@"u.""Login""=:phone");
            conditions.Add(@"u.""ContactId"" IN (SELECT c2.""Id"" FROM public.""Contacts"" AS c2 WHERE c2.""Email""=:phone OR c2.""PhoneNumber""=:phone)");
        }
        if (conditions.Count == 0)
        {
            return new List<Models.User>(0);
        }
        return Get(SelectConts + conditions.GetWhere(" OR "), new { login, email, phone });
    }

    public List<Models.User> GetByIds(ICollection<long> ids)
    {
        if (!ids.FastAny()) return new List<Models.User>(0);
        return Get(SelectConts + @"WHERE u.""Id"" = ANY(:ids)", new { ids = ids.ToArray() });
    }

    public List<Models.User> GetByIdsWithoutRoles(ICollection<long> ids)
    {
        if (!ids.FastAny()) return new List<Models.User>(0);
        return Get(SelectConts + @"WHERE u.""Id"" = ANY(:ids)", new { ids = ids.ToArray() }, fillRoles: false);
    }

    public Models.User GetExternalId(string id)
    {
        return Get(SelectConts + @"WHERE c.""ExternalId""=:id", new { id }).FirstOrDefault();
    }

    public ICollection<Models.User> GetExternalIds(ICollection<string> ids)
    {
        if (!ids.FastAny()) return new List<Models.User>(0);
        return Get(SelectConts + @"WHERE c.""ExternalId"" = ANY(:ids)", new { ids = ids.Distinct().ToArray() });
    }

    public Models.User Get(long id, ISessionContext sessionContext = null)
    {
        return Get(SelectConts + @"WHERE u.""Id""=:id", new { id }, sessionContext: sessionContext).FirstOrDefault();
    }

    public Models.User Get(string login)
    {
        return Get(SelectConts + $@"WHERE u.""Login""=:login AND {NotBlocked}", new { login }).FirstOrDefault();
    }

    public Models.User GetByEmail(string email)
    {
        if (string.IsNullOrEmpty(email))
        {
            return null;
        }
        return Get(SelectConts + $@"WHERE c.""Email""=:email AND {NotBlocked}", new { email }).FirstOrDefault();
    }

    /// <summary>
    /// Each value is matched as a user login or a contact email; blocked users are left out.
    /// </summary>
    public ICollection<Models.User> GetByLoginsOrEmails(ICollection<string> values)
    {
        if (!values.FastAny()) return new List<Models.User>(0);
        return Get(SelectConts + $@"WHERE (u.""Login"" = ANY(:values) OR c.""Email"" = ANY(:values)) AND {NotBlocked}",
            new { values = values.Distinct().ToArray() });
    }

    public Models.User GetByPhone(string phone)
    {
        return Get(SelectConts + $@"WHERE c.""PhoneNumber""=:phone AND {NotBlocked}", new { phone }).FirstOrDefault();
    }

    public List<Models.User> GetByJids(ICollection<string> jids)
    {
        if (!jids.FastAny()) return new List<Models.User>(0);
        return Get(SelectConts + @"WHERE c.""Jid"" = ANY(:jids)", new { jids = jids.Distinct().ToArray() });
    }

    /// <summary>
    /// The insert runs only when no row has this login; the id of whichever row owns the login is
    /// returned, so a duplicate login yields the existing user's id, and the method returns true in
    /// both cases.
    /// </summary>
    public bool Add(Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        const string query = @"INSERT INTO public.""Users"" (""CustomerId"",""Status"",""Login"",""ContactId"",""PasswordHash"",""Name"",""Type"",""Gender"")
            SELECT :CustomerId,:Status,:Login,:ContactId,:PasswordHash,:Name,:Type,:Gender
            WHERE NOT EXISTS (SELECT 1 FROM public.""Users"" WHERE ""Login""=:Login);
            SELECT ""Id"" FROM public.""Users"" WHERE ""Login""=:Login ORDER BY ""Id"" LIMIT 1;";
        using var con = GetConnection();
        user.Id = con.ExecuteScalar<long>(query, new
        {
            user.CustomerId,
            user.ContactId,
            Status = (int)user.Status,
            user.Login,
            user.Name,
            user.PasswordHash,
            Type = (int)user.Type,
            Gender = (int)user.Gender
        });
        return true;
    }

    /// <summary>
    /// A customer change here also moves every document directory owned by the user to the new
    /// customer.
    /// </summary>
    public bool Update(Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        const string query = @"UPDATE public.""Users"" SET ""CustomerId""=:CustomerId,""Status""=:Status,""Login""=:Login,""ContactId""=:ContactId,
            ""PasswordHash""=:PasswordHash,""Name""=:Name,""Type""=:Type,""Gender""=:Gender WHERE ""Id""=:Id;
            UPDATE public.""DocumentDirectories"" SET ""CustomerId""=:CustomerId WHERE ""OwnerId""=:Id;";
        using var con = GetConnection();
        con.Execute(query, new
        {
            user.Id,
            user.CustomerId,
            user.ContactId,
            Status = (int)user.Status,
            user.Login,
            user.Name,
            user.PasswordHash,
            Type = (int)user.Type,
            Gender = (int)user.Gender
        });
        return true;
    }

    public bool ChangeStatus(long userId, UserStatus status)
    {
        using var con = GetConnection();
        con.Execute(@"UPDATE public.""Users"" SET ""Status""=:status WHERE ""Id""=:id", new { id = userId, status = (int)status });
        return true;
    }

    public void ChangeStatuses(ICollection<long> userIds, UserStatus status)
    {
        if (!userIds.FastAny()) return;
        using var con = GetConnection();
        con.Execute(@"UPDATE public.""Users"" SET ""Status""=:status WHERE ""Id"" = ANY(:ids)", new { ids = userIds.ToArray(), status = (int)status });
    }

    public void UpdatePassword(long userId, string passwordHash)
    {
        using var con = GetConnection();
        con.Execute(@"UPDATE public.""Users"" SET ""PasswordHash""=:passwordHash WHERE ""Id""=:id", new { id = userId, passwordHash });
    }

    /// <summary>
    /// Soft delete: the row stays and only its status becomes Blocked.
    /// </summary>
    public bool Delete(long id)
    {
        return ChangeStatus(id, UserStatus.Blocked);
    }

    public Models.User GetByContactId(long contactId)
    {
        return Get(SelectConts + @"WHERE u.""ContactId""=:contactId", new { contactId }).FirstOrDefault();
    }

    public List<Models.User> GetByContactId(ICollection<long> contactIds)
    {
        if (!contactIds.FastAny()) return new List<Models.User>(0);
        return Get(SelectConts + @"WHERE u.""ContactId"" = ANY(:ids)", new { ids = contactIds.ToArray() });
    }

    public Models.User GetByContactLogin(string login)
    {
        if (string.IsNullOrEmpty(login)) return null;
        return Get(SelectConts + @"WHERE c.""Login""=:login", new { login }).FirstOrDefault();
    }

    public IEnumerable<Models.User> GetByContactLogins(ICollection<string> logins)
    {
        if (!logins.FastAny()) return new List<Models.User>(0);
        return Get(SelectConts + @"WHERE c.""Login"" = ANY(:logins)", new { logins = logins.Distinct().ToArray() });
    }

    /// <summary>
    /// A Count of 0 means no paging; otherwise Offset and Count page the list, for example Offset
    /// 20 and Count 10 give rows 21 to 30. The contact join is INNER, so users without a contact
    /// are left out, and Name is taken from the contact FullName.
    /// </summary>
    public ICollection<Models.User> Get(UserListConditions request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        var p = new DynamicParameters();
        var list = GetCondition(request, p);
        // The sort column is taken only from a fixed set of names; unknown values fall back to
        // Login.
        var sortField = @"u.""Login""";
        if (request.SortOrderField.HasValue)
        {
            switch (request.SortOrderField.Value)
            {
                case UserSortField.Email:
                    sortField = @"c2.""Email""";
                    break;
                case UserSortField.Surname:
                    sortField = @"c2.""Surname""";
                    break;
                case UserSortField.Name:
                case UserSortField.FullName:
                    sortField = @"c2.""FullName""";
                    break;
                case UserSortField.Timestamp:
                    sortField = @"u.""Timestamp""";
                    break;
            }
        }
        var order = request.SortOrder == SortMode.Desc ? "DESC" : string.Empty;
        var paging = string.Empty;
        if (request.Count != 0)
        {
            paging = " LIMIT :count OFFSET :offset";
            p.Add("count", request.Count);
            p.Add("offset", request.Offset);
        }
        var query = @"SELECT u.""PhotoId"",u.""Id"",u.""CustomerId"",u.""Status"",u.""ContactId"",u.""Login"",u.""PasswordHash"",c2.""FullName"" AS ""Name""" +
                    @" FROM public.""Users"" u INNER JOIN public.""Contacts"" c2 ON c2.""Id""=u.""ContactId"" " +
                    $"{list.GetWhere()} ORDER BY {sortField} {order}, u.\"Id\"{paging}";
        using var con = GetConnection();
        var result = con.Query<Models.User>(query, p).ToList();
        // Roles are filled only on request here, while the other lookups always fill them.
        if (request.WithRoles)
        {
            FillRoles(result);
        }
        return result;
    }

    /// <summary>
    /// Counts with the same conditions as the list, but without the contact join.
    /// </summary>
    public int Count(UserListConditions conditions)
    {
        ArgumentNullException.ThrowIfNull(conditions, nameof(conditions));
        var p = new DynamicParameters();
        var list = GetCondition(conditions, p);
        using var con = GetConnection();
        return con.ExecuteScalar<int>(@"SELECT COUNT(u.""Id"") FROM public.""Users"" u " + list.GetWhere(), p);
    }

    private static List<string> GetCondition(UserListConditions request, DynamicParameters p)
    {
        var conditions = new List<string>();
        if (request.Ids != null)
        {
            conditions.Add(@"u.""Id"" = ANY(:ids)");
            p.Add("ids", request.Ids.ToArray());
        }
        if (request.CurrentUserId.HasValue)
        {
            conditions.Add(@"u.""Id"" <> :currentUserId");
            p.Add("currentUserId", request.CurrentUserId.Value);
        }
        if (request.CustomerIds.FastAny())
        {
            conditions.Add(@"u.""CustomerId"" = ANY(:customerIds)");
            p.Add("customerIds", request.CustomerIds.ToArray());
        }
        if (request.Statuses.FastAny())
        {
            conditions.Add(@"u.""Status"" = ANY(:statuses)");
            p.Add("statuses", request.Statuses.Select(x => (int)x).ToArray());
        }
        else
        {
            // With no status filter given, blocked users are hidden.
            conditions.Add(NotBlocked);
        }
        if (request.Genders.FastAny())
        {
            conditions.Add(@"u.""Gender"" = ANY(:genders)");
            p.Add("genders", request.Genders.Select(x => (int)x).ToArray());
        }
        if (request.Type.HasValue)
        {
            conditions.Add(@"u.""Type"" = :type");
            p.Add("type", (int)request.Type.Value);
        }
        if (!string.IsNullOrWhiteSpace(request.Query))
        {
            // With LIKE search the query is wrapped as %query% and matched without case.
            if (request.CanLikeSearch)
            {
                p.Add("query", "%" + request.Query + "%");
                conditions.Add(@"(u.""Login"" ILIKE :query OR u.""Name"" ILIKE :query OR u.""ContactId"" IN (SELECT c.""Id"" FROM public.""Contacts"" c WHERE c.""FullName"" ILIKE :query OR c.""Email"" ILIKE :query))");
            }
            else
            {
                p.Add("query", request.Query);
                conditions.Add(@"(u.""Login"" = :query OR u.""Name"" = :query OR u.""ContactId"" IN (SELECT c.""Id"" FROM public.""Contacts"" c WHERE c.""FullName"" = :query OR c.""Email"" = :query))");
            }
        }
        return conditions;
    }

    public void UpdateAvatar(long userId, long? imageId)
    {
        using var con = GetConnection();
        con.Execute(@"UPDATE public.""Users"" SET ""PhotoId""=:photoId, ""Modified""=timezone('utc', now()) WHERE ""Id""=:userId", new { photoId = imageId, userId });
    }

    public void ChangeCustomer(ICollection<long> userIds, int customerId)
    {
        ArgumentNullException.ThrowIfNull(userIds, nameof(userIds));
        if (userIds.Count == 0) return;
        using var con = GetConnection();
        con.Execute(@"UPDATE public.""Users"" SET ""CustomerId""=:customerId WHERE ""Id"" = ANY(:ids)", new { customerId, ids = userIds.ToArray() });
    }

    /// <summary>
    /// Users linked to one of the roles by a relation row, within the customer.
    /// </summary>
    public IEnumerable<long> GetUsersByRoles(ICollection<long> roleIds, int customerId)
    {
        if (!roleIds.FastAny()) return new List<long>(0);
        using var con = GetConnection();
        return con.Query<long>(@"SELECT DISTINCT rur.""UserId"" FROM public.""RoleUserRelations"" rur
            INNER JOIN public.""Users"" u ON u.""Id""=rur.""UserId""
            WHERE rur.""RoleId"" = ANY(:roleIds) AND u.""CustomerId""=:customerId", new { roleIds = roleIds.ToArray(), customerId }).ToList();
    }

    /// <summary>
    /// One page of user ids above afterId, in id order: every user of the customer when allUsers
    /// is set (the role every user holds), otherwise the users linked to the role.
    /// </summary>
    public IReadOnlyList<long> GetQuotaRoleUserPage(long roleId, bool allUsers, int customerId, long afterId, int limit)
    {
        var query = allUsers
            ? @"SELECT u.""Id"" FROM public.""Users"" u WHERE u.""CustomerId""=:customerId AND u.""Id"" > :afterId ORDER BY u.""Id"" LIMIT :limit"
            : @"SELECT DISTINCT rur.""UserId"" FROM public.""RoleUserRelations"" rur WHERE rur.""RoleId""=:roleId AND rur.""UserId"" > :afterId ORDER BY rur.""UserId"" LIMIT :limit";
        using var con = GetConnection();
        return con.Query<long>(query, new { roleId, customerId, afterId, limit }).ToList();
    }

    public void UpdateLoginDate(long userId, DateTime? date)
    {
        using var con = GetConnection();
        con.Execute(@"UPDATE public.""Users"" SET ""LoginDate""=:date WHERE ""Id""=:userId", new { userId, date });
    }

    public void UpdateCulture(string culture, long userId)
    {
        using var con = GetConnection();
        con.Execute(@"UPDATE public.""Users"" SET ""Culture""=:culture WHERE ""Id""=:userId", new { userId, culture });
    }

    private void FillRoles(ICollection<Models.User> users)
    {
        if (users.Count > 0)
        {
            _roleService.Value.FillRolesFroUserUser(users);
        }
    }

    /// <summary>
    /// Rows the mapper turns into null are dropped; roles are filled after the connection closes.
    /// </summary>
    private List<Models.User> Get(string query, object param, bool fillRoles = true, ISessionContext sessionContext = null)
    {
        var list = new List<Models.User>();
        using (var con = sessionContext == null ? GetConnection() : GetConnection(sessionContext))
        {
            foreach (var ud in con.Query<UserData>(query, param))
            {
                var u = ud.MapToUser();
                if (u != null)
                {
                    list.Add(u);
                }
            }
        }
        if (fillRoles)
        {
            FillRoles(list);
        }
        return list;
    }
}
