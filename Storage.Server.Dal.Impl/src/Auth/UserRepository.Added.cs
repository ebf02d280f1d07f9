/*
 * Adds user lookups and small updates to UserRepository. It reads users by id, external id, login,
 * contact email and role, returns paged ids for a quota role, and writes the login date and
 * culture. Full-user lookups extend the shared selectConts text, mostly through the Get helper. Id
 * lists go in as table parameters, and string lists are de-duplicated and then expanded by Dapper
 * into IN lists. Null or empty inputs return an empty result, or null for a single login, without
 * opening a connection.
 */
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Models = Storage.Server.Contracts.Models;
using UserData = Storage.Server.Dal.Auth.UserData;

namespace Storage.Server.Dal.Impl.Auth;

public sealed partial class UserRepository
{
    /// <summary>
    /// The blocked status is inlined as its numeric enum value. Only the login/email search uses
    /// it.
    /// </summary>
    private static readonly string NotBlocked = $"u.[Status] <> {(int)UserStatus.Blocked}";

    public DateTime? GetMaxDate()
    {
        using var con = GetConnection();
        // MAX over an empty table gives NULL, so the result is null when there are no users.
        return con.ExecuteScalar<DateTime?>("SELECT MAX([Timestamp]) FROM [dbo].[Users] with(nolock)");
    }

    public List<Models.User> GetByIdsWithoutRoles(ICollection<long> ids)
    {
        if (ids == null || ids.Count == 0) return new List<Models.User>(0);
        using var con = GetConnection();
        // Rows whose mapping gives null are dropped, so the list can be shorter than ids. Order
        // follows whatever the server returns.
        return con.Query<UserData>($"{selectConts} WHERE u.[Id] IN (SELECT [Id] FROM @ids)", new { ids = ids.ToLongIds(x => x) })
            .Select(x => x.MapToUser()).Where(x => x != null).ToList();
    }

    public ICollection<Models.User> GetExternalIds(ICollection<string> ids)
    {
        if (ids == null || ids.Count == 0) return new List<Models.User>(0);
        return Get($"{selectConts} WHERE c.[ExternalId] IN @ids", new { ids = ids.Distinct().ToArray() });
    }

    /// <summary>
    /// Each value is matched as a user login or a contact email; blocked users are left out.
    /// </summary>
    public ICollection<Models.User> GetByLoginsOrEmails(ICollection<string> values)
    {
        if (values == null || values.Count == 0) return new List<Models.User>(0);
        // The same de-duplicated array fills both IN lists, so a value can match through either
        // column. One user may match by login while another matches by email.
        return Get($"{selectConts} WHERE (u.[Login] IN @values OR c.[Email] IN @values) AND {NotBlocked}", new { values = values.Distinct().ToArray() });
    }

    public Models.User GetByContactLogin(string login)
    {
        if (string.IsNullOrEmpty(login)) return null;
        // If several users share the contact login, only the first row returned is kept.
        return Get($"{selectConts} WHERE c.[Login] = @login", new { login }).FirstOrDefault();
    }

    public IEnumerable<Models.User> GetByContactLogins(ICollection<string> logins)
    {
        if (logins == null || logins.Count == 0) return new List<Models.User>(0);
        return Get($"{selectConts} WHERE c.[Login] IN @logins", new { logins = logins.Distinct().ToArray() });
    }

    /// <summary>
    /// Users linked to one of the roles by a relation row, within the customer.
    /// </summary>
    public IEnumerable<long> GetUsersByRoles(ICollection<long> roleIds, int customerId)
    {
        if (roleIds == null || roleIds.Count == 0) return new List<long>(0);
        using var con = GetConnection();
        // DISTINCT keeps a user once even when linked through several of the roles. The join to
        // Users exists to apply the customer filter.
        return con.Query<long>(@"SELECT DISTINCT rur.[UserId] FROM [dbo].[RoleUserRelations] rur with(nolock)
            INNER JOIN [dbo].[Users] u with(nolock) ON u.[Id] = rur.[UserId]
            WHERE rur.[RoleId] IN (SELECT [Id] FROM @roleIds) AND u.[CustomerId] = @customerId", new { roleIds = roleIds.ToLongIds(x => x), customerId }).ToList();
    }

    /// <summary>
    /// One page of user ids above afterId, in id order: every user of the customer when allUsers
    /// is set, otherwise the users linked to the role.
    /// </summary>
    public IReadOnlyList<long> GetQuotaRoleUserPage(long roleId, bool allUsers, int customerId, long afterId, int limit)
    {
        // With allUsers, roleId is ignored; without it, customerId is not applied. Example:
        // afterId 0 and limit 3 return the three lowest ids, say 4, 7 and 9. The next call passes
        // 9, and a page shorter than limit is the last one.
        var query = allUsers
            ? "SELECT TOP (@limit) u.[Id] FROM [dbo].[Users] u with(nolock) WHERE u.[CustomerId] = @customerId AND u.[Id] > @afterId ORDER BY u.[Id]"
            : "SELECT DISTINCT TOP (@limit) rur.[UserId] FROM [dbo].[RoleUserRelations] rur with(nolock) WHERE rur.[RoleId] = @roleId AND rur.[UserId] > @afterId ORDER BY rur.[UserId]";
        using var con = GetConnection();
        return con.Query<long>(query, new { roleId, customerId, afterId, limit }).ToList();
    }

    public void UpdateLoginDate(long userId, DateTime? date)
    {
        using var con = GetConnection();
        // A null date clears the stored login date. An unknown userId updates nothing and raises
        // no error.
        con.Execute("UPDATE [dbo].[Users] SET [LoginDate] = @date WHERE [Id] = @userId", new { userId, date });
    }

    public void UpdateCulture(string culture, long userId)
    {
        using var con = GetConnection();
        con.Execute("UPDATE [dbo].[Users] SET [Culture] = @culture WHERE [Id] = @userId", new { userId, culture });
    }
}
