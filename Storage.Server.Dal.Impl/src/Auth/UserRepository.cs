/*
 * Reads and writes user records in SQL Server through Dapper. Most lookups append a WHERE clause
 * to selectConts, which joins users to their contacts. They then run through the private
 * Get(query, param), which maps each UserData row with EntityMappingHelper.MapToUser, drops rows
 * that map to null and fills roles through the role service. The filtered list query and Count
 * build their filters with the same GetCondition, so a page and its total use one filter. Every
 * method opens its own connection with a using declaration and disposes it before returning.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entites;
using Storage.Server.Dal.Auth.Entities;
using Models = Storage.Server.Contracts.Models;
using UserData = Storage.Server.Dal.Auth.UserData;
using UserSortField = Storage.Server.Dal.Auth.Entities.UserSortField;

namespace Storage.Server.Dal.Impl.Auth;

[SuppressMessage("Design", "CA1033:Interface methods should be callable by child types", Justification = "<Ожидание>")]
public sealed partial class UserRepository : RepositoryBase, IUserRepository
{
    /// <summary>
    /// Used by FillRoles: every list returned by the private Get gets roles, but
    /// Get(UserListConditions) gets them only when WithRoles is set.
    /// </summary>
    private readonly IRoleService _roleService;

    /// <summary>
    /// The connection constant goes to RepositoryBase, and every GetConnection call in this class
    /// goes through that base.
    /// </summary>
    public UserRepository(IRoleService roleService) : base(ConstsRepositories.StorageServerConnection)
    {
        _roleService = roleService;
    }

    /// <summary>
    /// A LEFT JOIN, so a user without a matching contact still comes back, with its contact columns
    /// null. The aliases ContactLogin, ContactType and ContactState stop contact columns from
    /// clashing with the user columns of the same name when Dapper maps rows into UserData.
    /// </summary>
    private static string selectConts = @"SELECT u.[Id]
						  ,u.[CustomerId],u.[ContactId],u.[PhotoId]
						  ,u.[Status]
						  ,u.[Login],c.[Login] as [ContactLogin]
						  ,u.[PasswordHash]
						  ,u.[Name],u.[Type]
						  ,c.[Jid],c.[Json]
						  ,c.[Type] as ContactType
						  ,c.[FullName],c.[FirstName],c.[Surname],c.[MiddleName]
						  ,c.[Email]
						  ,c.[BirthDate]
						  ,c.[ImageId]
						  ,c.[Notes]
						  ,c.[ArchivedDate]
						  ,c.[State] ContactState
						  ,c.[ExternalId]
						  ,c.[PhoneNumber]
						  ,u.[Timestamp]
						  ,u.[Gender]
						  ,c.[Address]
						  ,c.[IsConfirmed]
						  ,u.[Culture]
					  FROM [dbo].[Users] u with(nolock) 
						LEFT JOIN [dbo].[Contacts] c with(nolock) ON c.Id=u.[ContactId]";

    /// <inheritdoc />
    public Models.User GetExternalId(string id)
    {
        // Matches on the contact's ExternalId, so a user without a contact can never be found
        // here. If several rows match, only the first is returned.
        var whereQuery = $@"{selectConts}
						WHERE c.[ExternalId]=@id";
        var param = new { id };
        return Get(whereQuery, param).FirstOrDefault();
    }

    public Models.User Get(long id, ISessionContext? sessionContext = null)
    {
        var whereQuery = $@"{selectConts}
						WHERE u.[id]=@id";
        var param = new { id };
        // No status filter, so blocked users are returned too, unlike the login, email and phone
        // lookups.
        return Get(whereQuery, param).FirstOrDefault();
    }

    public Models.User? Get(string login)
    {
        // Blocked users are excluded. The enum value is written into the SQL as an integer
        // literal, while the login stays a bound parameter.
        var whereQuery = $"{selectConts} WHERE u.[Login]=@login AND u.[Status] <> {(int)UserStatus.Blocked}";
        var param = new { login = login };
        return Get(whereQuery, param).FirstOrDefault();
    }

    public List<Models.User> Get(ICollection<long> ids)
    {
        // The ids are packed into a table-valued parameter of type [dbo].[BigintIdsTable] and
        // matched against the contact's Jid column. GetByIds is the overload that matches user
        // Ids.
        var param = ids.Select(x => new { id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
        var whereQuery = $@"{selectConts}
						WHERE c.[Jid] IN (SELECT id FROM @ids)";
        var param2 = new { ids = param };
        return Get(whereQuery, param2);
    }

    /// <inheritdoc />
    public List<long> GetAll()
    {
        // Returns every user id, whatever its status.
        const string query = @"SELECT  [Id] FROM [dbo].[Users]  with(nolock)";
        using var con = GetConnection();
        return con.Query<long>(query).ToList();
    }

    public List<ShortUser> GetUsersByCustomers(ICollection<int> customerIds)
    {
        // An empty collection returns an empty list without touching the database.
        if (!customerIds.FastAny())
        {
            return new List<ShortUser>(0);
        }
        // The ids are written straight into the IN list, so {3, 7} becomes "IN (3,7)".
        var ids = string.Join(',', customerIds);
        var query = $@"SELECT u.[Id],u.[CustomerId],u.[ContactId]  " +
                    $@"FROM [dbo].[Users] u with(nolock) " +
                    $@"WHERE u.[CustomerId] IN ({ids})";
        using var con = GetConnection();
        return con.Query<ShortUser>(query).ToList();
    }

    public List<Models.User> TryFound(string login, string? email, string? phone)
    {
        // Each non-empty argument adds two alternatives: an exact Login match, and a contact whose
        // Email or PhoneNumber equals the value. Capacity 6 covers all three arguments.
        var conditions = new List<string>(6);
        if (!string.IsNullOrEmpty(login))
        {
            conditions.Add("u.[Login]=@login");
            conditions.Add("u.[ContactId] IN (SELECT [Id] FROM dbo.[Contacts] AS c2 where c2.[Email]=@login OR c2.[PhoneNumber]=@login)");
        }
        if (!string.IsNullOrEmpty(email))
        {
            conditions.Add("u.[Login]=@email");
            conditions.Add("u.[ContactId] IN (SELECT [Id] FROM dbo.[Contacts] AS c2 where c2.[Email]=@email OR c2.[PhoneNumber]=@email)");
        }
        if (!string.IsNullOrEmpty(phone))
        {
            conditions.Add("u.[Login]=@phone");
            conditions.Add("u.[ContactId] IN (SELECT [Id] FROM dbo.[Contacts] AS c2 where c2.[Email]=@phone OR c2.[PhoneNumber]=@phone)");
        }
        // The alternatives are joined with OR, so one hit on any argument is enough. For example,
        // login "a@b" alone matches a user whose Login is "a@b", or whose contact has that email
        // or phone.
        var ids = conditions.GetWhere(" OR ");
        var whereQuery = $@"{selectConts} {ids}";
        var param = new { login = login, email = email, phone = phone };
        return Get(whereQuery, param);
    }

    public List<Models.User> GetByIds(ICollection<long> ids)
    {
        var param = ids.Select(x => new { id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

        var whereQuery = $@"{selectConts}
						WHERE u.[Id] IN (SELECT id FROM @ids)";
        var param2 = new { ids = param };
        return Get(whereQuery, param2);
    }

    /// <summary>
    /// Delegates to the role service, which fills roles in place on the given users.
    /// </summary>
    private void FillRoles(ICollection<Models.User> users) => _roleService.FillRolesFroUserUser(users);

    public bool Add(Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user, "user");
        // The INSERT runs only when no user has this Login. The trailing SELECT then returns the
        // Id of whichever row holds the Login, so a duplicate login adds no row and yields the
        // existing user's Id.
        string q = @"INSERT INTO [dbo].[Users]
							([CustomerId]
							,[Status]
							,[Login],[ContactId]
							,[PasswordHash]
							,[Name],[Type],[Gender])
							SELECT 
							@CustomerId
							,@Status
							,@Login,@ContactId
							,@PasswordHash
							,@Name
							,@Type
							,@Gender WHERE NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[Users]  WITH(nolock) WHERE [Login]=@Login);
                    SELECT TOP 1 Id FROM [dbo].[Users]  WITH(nolock) WHERE [Login]=@Login";
        using var con = GetConnection();
        // The returned Id is written back onto the passed user object. The method returns true
        // whether or not a row was inserted.
        user.Id = con.ExecuteScalar<int>(q, new
        {
            user.CustomerId,
            user.ContactId,
            user.Status,
            user.Login,
            user.Name,
            user.PasswordHash,
            user.Type,
            user.Gender
        });
        return true;
    }

    public bool Update(Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user, "user");
        // The second statement moves every DocumentDirectories row owned by this user to the new
        // CustomerId, so the user's directories follow a change of customer.
        var q = @"UPDATE [dbo].[Users] SET
							 [CustomerId] = @customerId
							,[Status] = @status
							,[Login] = @login,[ContactId] = @ContactId
							,[PasswordHash] = @passwordHash
							,[Name] = @name ,[Type]=@Type,[Gender]=@Gender
							 WHERE [Id] = @id;
				update [dbo].[DocumentDirectories] set [CustomerId]=@customerId WHERE [OwnerId]= @id";
        using var con = GetConnection();
        con.Execute(q, new
        {
            user.Id,
            user.CustomerId,
            user.ContactId,
            user.Status,
            user.Login,
            user.Name,
            user.PasswordHash,
            user.Type,
            user.Gender
        });
        // Returns true even when no row has this Id.
        return true;
    }

    public bool ChangeStatus(long userId, UserStatus status)
    {
        const string q = @"UPDATE [dbo].[Users] SET 
							 [Status] = @status 
							 WHERE [Id] = @id";
        using var con = GetConnection();
        con.Execute(q, new { id = userId, status });
        return true;
    }

    public bool Delete(long id)
    {
        // Deletion only sets the status to Blocked and keeps the row. The login, email and phone
        // lookups, and list queries without explicit statuses, then stop finding the user.
        return ChangeStatus(id, UserStatus.Blocked);
    }

    public List<Models.User> GetByContactId(ICollection<long> contactIds)
    {
        // Same table-valued parameter shape as GetByIds, but matched against ContactId.
        var param = contactIds.Select(x => new { id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

        var whereQuery = $@"{selectConts}
						WHERE u.[ContactId] IN(SELECT id FROM @ids)";
        var param2 = new { ids = param };
        return Get(whereQuery, param2);
    }

    public ICollection<Models.User> Get(UserListConditions request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // A Count of 0 means no limit. With Offset 0 a TOP clause is used; otherwise OFFSET/FETCH
        // is appended after ORDER BY. Count 20 with Offset 40 gives "OFFSET 40 ROWS FETCH NEXT 20
        // ROWS ONLY", which is rows 41 to 60.
        var limit = string.Empty;
        var offset = string.Empty;
        if (request.Count != 0)
        {
            if (request.Offset == 0)
            {
                limit = $" TOP ({request.Count.ToString()})";
            }
            else
            {
                offset = $" OFFSET {request.Offset} ROWS FETCH NEXT {request.Count} ROWS ONLY";
            }
        }

        var list = GetCondition(request, out var like);
        // Sorting defaults to Login. Email, Name and Surname sort by columns of the joined contact
        // through the c2 alias.
        var sortField = "[Login]";
        if (request.SortOrderField.HasValue)
        {
            switch (request.SortOrderField.Value)
            {
                case UserSortField.Email:
                    sortField = "c2.[Email]";
                    break;
                case UserSortField.Name:
                    sortField = "c2.[FirstName]";
                    break;
                case UserSortField.Surname:
                    sortField = "c2.[Surname]";
                    break;
                default:
                    sortField = "[Login]";
                    break;
            }
        }
        // An empty order string leaves SQL Server's default ascending sort.
        var order = "";
        if (request.SortOrder == SortMode.Descending)
        {
            order = "DESC";
        }
        // An INNER JOIN, unlike selectConts, so users without a contact are left out. Name is
        // taken from the contact's FullName. This query maps straight to Models.User without
        // passing through the private Get.
        var query =
            $@"SELECT {limit} u.[PhotoId],u.[Id], u.[CustomerId], u.[Status], u.[ContactId],u.[Login], u.[PasswordHash], c2.[FullName] as Name" +
            $@" FROM [dbo].[Users] u with(nolock)" +
            $@" INNER JOIN [dbo].[Contacts] c2 with(nolock) ON c2.[Id]=u.[ContactId]" +
            $@" {SqlHelper.GetWhere(list, " AND ")} " +
            $@" ORDER BY {sortField} {order} {offset}";
        using var con = GetConnection();
        // Dapper expands the collection parameters bound to "IN @ids", "IN @statuses" and "IN
        // @gender" into one parameter per element. Parameters no condition refers to are simply
        // unused.
        var result = con.Query<Models.User>(query,
            new
            {
                ids = request.Ids,
                statuses = request.Statuses,
                query = like,
                gender = request.Genders
            }).ToList();
        if (request.WithRoles)
        {
            FillRoles(result);
        }
        return result;
    }

    private static List<string> GetCondition(UserListConditions request, out string like)
    {
        var conditions = new List<string>();
        if (request.Ids != null)
        {
            conditions.Add("u.[Id] IN @ids");
        }
        if (request.CurrentUserId.HasValue)
        {
            // Excludes the caller's own user from the list.
            conditions.Add($"u.[Id] <>{request.CurrentUserId}");
        }
        if (request.CustomerIds.FastAny())
        {
            conditions.Add("u.[CustomerId] IN(" + string.Join(',', request.CustomerIds) + ")");
        }

        if (request.Statuses.FastAny())
        {
            conditions.Add("u.[Status] IN @statuses");
        }
        else
        {
            // With no statuses requested, blocked users are hidden by default. Passing Blocked
            // explicitly in Statuses is the only way to list them.
            conditions.Add($"u.[Status] <> {(int)UserStatus.Blocked}");
        }

        if (request.Genders.FastAny())
        {
            conditions.Add("u.[Gender] IN @gender");
        }

        like = string.Empty;
        if (!string.IsNullOrWhiteSpace(request.Query))
        {
            // With CanLikeSearch the text is wrapped for a substring match ("ann" becomes
            // "%ann%"); otherwise it must equal Login, Name, contact FullName or Email exactly.
            if (request.CanLikeSearch)
            {
                like = "%" + request.Query + "%";
                conditions.Add("(u.[Login] LIKE @query OR u.[Name] LIKE @query OR u.[ContactId] IN (SELECT [Id] FROM [dbo].[Contacts] c with(nolock) where c.[FullName] LIKE @query OR c.[Email] LIKE @query))");
            }
            else
            {
                like = request.Query;
                conditions.Add("(u.[Login] = @query OR u.[Name] = @query OR u.[ContactId] IN (SELECT [Id] FROM [dbo].[Contacts] c with(nolock) where c.[FullName] = @query OR c.[Email] = @query))");
            }
        }

        return conditions;
    }

    public int Count(UserListConditions conditions)
    {
        ArgumentNullException.ThrowIfNull(conditions, "conditions");
        var list = GetCondition(conditions, out var like);
        // No contact join is needed, because the filters refer only to u and to their own Contacts
        // subquery. Paging and sorting do not affect the count.
        var q = "SELECT COUNT([Id]) FROM [dbo].[Users] u with(nolock) " + SqlHelper.GetWhere(list, " AND ");

        using var con = GetConnection();
        return con.QuerySingle<int>(q,
            new
            {
                ids = conditions.Ids,
                statuses = conditions.Statuses,
                gender = conditions.Genders,
                query = like
            });
    }

    public Models.User? GetByContactId(long contactId)
    {
        var whereQuery = $@"{selectConts}
						WHERE u.[ContactId]=@contactId";
        var param = new { contactId = contactId };
        return Get(whereQuery, param).FirstOrDefault();
    }

    public Models.User? GetByEmail(string email)
    {
        // A null or empty email returns null without a query.
        if (string.IsNullOrEmpty(email))
        {
            return null;
        }
        var query = $@"{selectConts}
						WHERE c.[Email]=@email AND u.Status <> {(int)UserStatus.Blocked}";
        var param = new { email = email };
        return Get(query, param).FirstOrDefault();
    }

    public Models.User? GetByPhone(string phone)
    {
        // Blocked users are excluded, as in the email lookup. Unlike that lookup, an empty phone
        // is still sent to the database.
        var query = $@"{selectConts}
						WHERE c.[PhoneNumber]=@phone AND u.Status <> {(int)UserStatus.Blocked}";
        var param = new { phone = phone };
        return Get(query, param).FirstOrDefault();
    }

    private List<Models.User> Get(string query, object param)
    {
        var list = new List<Models.User>();
        using (var con = GetConnection())
        {
            // Rows that MapToUser turns into null are skipped. Roles are filled after the
            // connection is disposed.
            var data = con.Query<UserData>(query, param);
            foreach (var ud in data)
            {
                var u = EntityMappingHelper.MapToUser(ud);
                if (u != null)
                {
                    list.Add(u);
                }
            }
        }
        FillRoles(list);
        return list;
    }

    public List<Models.User> GetByJids(ICollection<string> jids)
    {
        // Duplicates are removed before the strings are packed into the [dbo].[ListOfStrings]
        // table parameter.
        var param = jids.Distinct().Select(x => new { id = x }).ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]");

        var whereQuery = $@"{selectConts}
						WHERE c.[Jid] IN (SELECT id FROM @ids)";
        var param2 = new { ids = param };
        return Get(whereQuery, param2);
    }

    public void UpdatePassword(long userId, string passwordHash)
    {
        const string q = @"UPDATE [dbo].[Users] SET
							[PasswordHash] = @passwordHash
							 WHERE [Id] = @id";
        using var con = GetConnection();
        con.Execute(q, new
        {
            id = userId,
            passwordHash = passwordHash
        });
    }

    public void UpdateAvatar(long userId, long? imageId)
    {
        using var con = GetConnection();
        
        var q = @"update [dbo].[Users] 
                      set 
                         [PhotoId]=@PhotoId, 
                        [Modified]=@Modified
                      WHERE [Id]= @UserId";
        // Also stamps Modified with the current UTC time. Passing a null imageId clears PhotoId.
        con.Query<int>(q, new { PhotoId = imageId, Modified = DateTime.UtcNow, UserId = userId });
    }

    public void ChangeStatuses(ICollection<long> userIds, UserStatus status)
    {
        const string q = @"UPDATE [dbo].[Users] SET 
							 [Status] = @status 
							 WHERE [Id] IN (SELECT Id FROM  @ids)";
        using var con = GetConnection();
        // The status is bound as its integer value; the ids go through ToLongIds so they can be
        // read as the @ids table.
        con.Execute(q, new { ids = userIds.ToLongIds(x => x), status = (int)status });
    }

    public int CountByGender(ICollection<int> customerIds, Gender gender)
    {
        var condition = string.Empty;
        if (customerIds.FastAny())
        {
            // Only Active and Unconfirmed users are counted. An empty customer list counts across
            // all customers.
            condition = " AND u.CustomerId IN (" + customerIds.ToInJoin(x => x.ToString()) + ")";
        }
        string query = $@" SELECT Count(*) FROM [dbo].[Users] u with(nolock) 
WHERE u.[Status] IN ({(int)UserStatus.Active},{(int)UserStatus.Unconfirmed}) AND u.[Gender] = {(int)gender} {condition}";
        using var con = GetConnection();
        return con.Query<int>(query).First();
    }

    public List<Models.User> Get(ICollection<int> customerIds, int offset, int count, string like)
    {
        var conditions = new List<string>();
        if (customerIds.FastAny())
        {
            // Results are ordered by Id, with @offset and @count as bound paging values. The name
            // filter is added only when like is non-empty.
            conditions.Add("u.[CustomerId] IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")");
        }
        if (!string.IsNullOrEmpty(like))
        {
            conditions.Add("u.[Name] like @like");
        }
        var where = conditions.GetWhere(" AND ");
        var query = $@"{selectConts} {where}
						ORDER BY [Id]  OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";
        // The search text is always wrapped, so "Iv" becomes "%Iv%". When like is empty, no
        // condition refers to @like and the parameter goes unused.
        var param = new { offset = offset, count = count, like = $"%{like}%" };
        return Get(query, param);
    }

    public int GetCount(ICollection<int> customerIds, string like)
    {
        var conditions = new List<string>();
        if (customerIds.FastAny())
        {
            conditions.Add("u.CustomerId IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")");
        }
        if (!string.IsNullOrEmpty(like))
        {
            conditions.Add("u.Name like @like");
        }
        const string query = @"SELECT Count(Id) FROM [dbo].[Users] u with(nolock) ";
        // Uses the same conditions as the paged Get(customerIds, offset, count, like), so the
        // count matches the pages it returns.
        var finalQuery = query + conditions.GetWhere(" AND ");

        var param = new { like = $"%{like}%" };
        using (var con = GetConnection())
        {
            return con.ExecuteScalar<int>(finalQuery, param);
        }
    }

    /// <inheritdoc />
    public void ChangeCustomer(ICollection<long> userIds, int customerId)
    {
        ArgumentNullException.ThrowIfNull(userIds, "userIds");
        const string q = "UPDATE [dbo].[Users] SET CustomerId = @customerId WHERE Id = @id";
        using var con = GetConnection();
        // Each id is updated by its own statement on one connection. If one call throws, the ids
        // before it have already been moved to the new customer.
        foreach (var id in userIds)
        {
            con.Query(q, new { customerId = customerId, Id = id });
        }
    }
}
