/*
 * Reads and writes role records and their user links in SQL Server through Dapper, opening a fresh
 * connection from the base class for each call and disposing it before returning. Plain lookups
 * build on the shared column list in _select, while the paged RoleInfo queries and their count
 * query share one filter builder, Conditions, so both apply the same filters. Lookups read with
 * the nolock hint, so they take no shared locks and may see uncommitted rows. Some filters bind
 * values as parameters and others write id lists straight into the SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Storage.Server.Contracts.Models;

#pragma warning disable IDE0005

using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;



using Dapper;





#pragma warning restore IDE0005
namespace Storage.Server.Dal.Impl.Auth;



public sealed partial class RoleRepository: RepositoryBase, IRoleRepository
{
    /// <summary>
    /// Column list reused by most single-table lookups. Any query built on it must keep the alias
    /// r, because the appended WHERE clauses refer to r.[...].
    /// </summary>
    private readonly string _select = "SELECT r.[Id],r.[Name],r.[Type],r.[CustomerId],r.[ParentId],r.[ExternalId], r.[Timestamp], r.[ChangeDate],r.[OwnerId]   FROM [dbo].[Roles] r with(nolock)";

    /// <summary>
    /// Passes the name of the storage connection to RepositoryBase, which supplies GetConnection
    /// for every method here.
    /// </summary>
    public RoleRepository() : base(ConstsRepositories.StorageServerConnection)
    {
    }

    public IEnumerable<RoleUserRelation> GetRoleUserRelations(ICollection<long> userIds)
    {
        // Callers of this method always get NotSupportedException, so relations have to be read
        // through GetUserIds or GetByUser instead.
        throw new NotSupportedException();
    }

    public List<Role> GetAll()
    {
        using var c = GetConnection();
        // Returns every role of every customer, with no filter or ordering.
        return c.Query<Role>(_select, commandType: CommandType.Text).ToList();
    }

    public List<Role> GetByType(RoleType type,int customerId)
    {
        // Type is sent as its integer value because the column stores the enum number.
        var q = _select + "  WHERE  r.\"Type\" = @type AND r.[CustomerId]=@customerId";

        using var c = GetConnection();
        return c.Query<Role>(q, new { type = (int)type, customerId }, commandType: CommandType.Text).ToList();
      
    }

    public List<Role> Get(ICollection<long> ids)
    {
        // An empty collection returns an empty list without opening a connection.
        if (!ids.FastAny())
        {
            return new List<Role>(0);
        }

        // Dapper expands IN @ids into one parameter per element, so a list of three ids becomes IN
        // (@ids1,@ids2,@ids3).
        var sql = _select + @"   WHERE r.[Id]  IN @ids";

        using var c = GetConnection();
        return c.Query<Role>(sql, new { ids }, commandType: CommandType.Text).ToList();
    }

    public Role GetByExternalId(string id)
    {
        var sql = _select + @"   WHERE r.[ExternalId] =@id";

        using var c = GetConnection();
        // Gives null when no row matches. When several rows match, it returns whichever one the
        // database returns first.
        return c.Query<Role>(sql, new { id }, commandType: CommandType.Text).FirstOrDefault();
    }

    public List<Role> GetByUser(User user)
    {
        if (user is null)
            throw new ArgumentNullException(nameof(user));

        // The column list leaves out Timestamp and ChangeDate, so those properties keep their
        // default values on the roles returned here.
        var sql = @"SELECT r.[Id],r.[Name],r.[Type],r.[CustomerId] ,r.[ParentId],r.[ExternalId],r.[OwnerId] 
			    FROM [dbo].[RoleUserRelations] rur with(nolock) 
			    INNER JOIN [dbo].[Roles] r with(nolock) ON r.Id=rur.[RoleId]
				WHERE rur.[UserId]=@userId";

        using var c = GetConnection();

        var roles = c.Query<Role>(sql, new { userId = user.Id }, commandType: CommandType.Text).ToList();
        // Roles of type All for the user's customer are added after the directly linked roles. No
        // duplicates are removed, so a role that is both linked and of type All appears twice.
        roles.AddRange(GetByType(RoleType.All, user.CustomerId));
        return roles;
    }

    public List<Role> GetByUserIds(ICollection<long> userIds, int customerId)
    {
        // The user ids are joined into the SQL text, so the collection must hold at least one id;
        // an empty one gives IN (), which SQL Server rejects.
        var sql = @"SELECT r.[Id],r.[Name],r.[Type],r.[CustomerId] ,r.[ParentId],r.[ExternalId],r.[OwnerId] 
			    FROM [dbo].[RoleUserRelations] rur with(nolock) 
			    INNER JOIN [dbo].[Roles] r with(nolock) ON r.Id=rur.[RoleId]
				WHERE rur.[UserId] IN (" + string.Join(",",  userIds) + ")";

        using var c = GetConnection();

        var roles = c.Query<Role>(sql, commandType: CommandType.Text).ToList();
        // As in GetByUser, the customer's All-type roles are appended to the linked roles without
        // removing duplicates.
        roles.AddRange(GetByType(RoleType.All, customerId));
        return roles;
    }

    public Role Save(Role role)
    {
        if (role is null)
            throw new ArgumentNullException(nameof(role));

        // The insert form ends with SELECT @@identity, so ExecuteScalar returns the identity value
        // the database generated for the new row.
        var sql = @"INSERT INTO [dbo].[Roles]([Name],[Type],[CustomerId],[ParentId],[ExternalId],[OwnerId] ) VALUES(@Name,@Type,@CustomerId,@ParentId,@ExternalId, @OwnerId); SELECT @@identity";

        // A positive Id selects the update form, which overwrites every listed column by Id but
        // leaves ChangeDate alone, unlike Update.
        if (role.Id > 0)
        {
            sql = @"UPDATE [dbo].[Roles] SET [Name]=@Name,[Type]=@Type,[CustomerId]=@CustomerId,[ParentId]=@ParentId,[ExternalId]=@ExternalId, [OwnerId]=@OwnerId  WHERE [Id]=@id";
        }

        using var c = GetConnection();
        var id = c.ExecuteScalar<int>(sql, new
        {
            role.Name,
            role.Type,
            role.CustomerId,
            role.Id,
            role.ExternalId,
            role.ParentId,
            role.OwnerId
            
        }, commandType: CommandType.Text);

        // Only a new role takes the returned value. For example, a role with Id 0 is inserted, the
        // identity comes back as 57, and role.Id becomes 57.
        if (role.Id <= 0)
        {
            role.Id = id;
        }

        return role;
    }

    public void AddUserRole(long userId, long roleId)
    {
        // The NOT EXISTS guard makes the insert a no-op when the pair is already present, so
        // calling this twice adds one row.
        var sql = @"INSERT INTO [dbo].[RoleUserRelations]
							   ([RoleId]
							   ,[UserId])
						 SELECT 
							   @RoleId
							   ,@UserId
							   WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[RoleUserRelations] with(nolock) WHERE [RoleId]=@RoleId AND [UserId]=@UserId )";


        using var c = GetConnection();
        c.Execute(sql, new
        {
            roleId,
            userId
        }, commandType: CommandType.Text);
    }

    public ICollection<long> GetUserIds(long roleId)
    {
        var sql = @"SELECT [UserId] FROM [dbo].[RoleUserRelations] WITH(nolock) WHERE [RoleId]=@roleId;";

        using var c = GetConnection();
        var q = c.Query<long>(sql, new { roleId }, commandType: CommandType.Text).ToList();

        return q;
    }

    public List<long> GetUserIds(ICollection<long> roleIds)
    {
        // Role ids are written into the SQL text, so the collection must not be empty. A user
        // linked to several of the roles is returned once per role.
        var sql = @"SELECT [UserId] FROM [dbo].[RoleUserRelations] WITH(nolock) WHERE [RoleId] IN(" + string.Join(",",  roleIds) + ");";

        using var c = GetConnection();
        var q = c.Query<long>(sql, new {}, commandType: CommandType.Text).ToList();

        return q;
    }

    public void DeleteUserRole(long userId,long roleId)
    {
        var sql = @"DELETE FROM [dbo].[RoleUserRelations] WHERE [UserId] = @userId AND [RoleId] = @roleId";

        using var c = GetConnection();
        // Removes only the single user-role link; the role itself stays.
        c.Query(sql, new { userId, roleId }, commandType: CommandType.Text);
    }


    public List<Role> GetByCustomer(ICollection<int> customerIds, string like, RoleType? type = null)
    {
        // No customers means no query and an empty result.
        if(!customerIds.FastAny())
        {
            return new List<Role>(0);
        }

        var where = new List<string>() { "r.[CustomerId] IN (" + string.Join(",", customerIds) + ")"};

        var p = new DynamicParameters();

        if (!string.IsNullOrEmpty(like))
        {
            // The search text is wrapped in wildcards for a substring match. For example, "adm"
            // becomes "%adm%" and matches "Sysadmin".
            like = "%" + like + "%";
            where.Add("r.[Name] LIKE @like");
            p.Add("@like", like);
        }

        if (type.HasValue)
        {
            where.Add("r.[Type]=@type");
            // Only the filters that were actually added get a parameter; the customer ids are
            // already written into the text.
            p.Add("@type",(int)type.Value);
        }


        // The collected conditions go to SqlHelper.GetWhere, and the result is always sorted by
        // role name.
        var sql = $"{_select} {SqlHelper.GetWhere(where)} "+$"ORDER BY r.[Name]";
     
        
        using var c = GetConnection();
        return c.Query<Role>(sql, p, commandType: CommandType.Text).ToList();
    }

    public IEnumerable<Role> GetList(RoleListOptionsExtended options)
    {
        if (options is null)
            throw new ArgumentNullException(nameof(options));

        var limit = string.Empty;
        // Paging has three cases. When Count is 0, all rows are returned. When Count is 10 and
        // Offset is 0, the query uses TOP 10. When Count is 10 and Offset is 30, it uses
        // OFFSET/FETCH and returns rows 31 to 40.
        if (options.Count > 0 && options.Offset == 0)
        {
            limit = "TOP " + options.Count.ToString();
        }

        var offset = string.Empty;
        if (options.Count > 0 && options.Offset > 0)
        {
            offset = $"OFFSET {options.Offset} ROWS FETCH NEXT {options.Count} ROWS ONLY";
        }


        // The constant true condition keeps WHERE valid when no other filter is added.
        var where = new List<string>() { "(1=1)" };

        if (options.Ids.FastAny())
        {
            where.Add("[Id] IN @ids");
        }

        if (!string.IsNullOrWhiteSpace(options.Query))
        {
            // The caller's options object is modified here; Query holds the wildcard form after
            // the call.
            options.Query = "%" + options.Query + "%";
            where.Add("[Name] LIKE @query");
        }


        using var c = GetConnection();

        // Slot 0 takes the TOP clause, 1 the AND-joined conditions and 2 the OFFSET clause, which
        // is valid only because it follows ORDER BY.
        return c.Query<Role>(string.Format(CultureInfo.InvariantCulture, @"
				SELECT {0} [Id], [Name], [Type], [CustomerId] ,r.[ParentId],r.[ExternalId], r.[OwnerId]
			    FROM [dbo].[Roles] r WITH(nolock)
				WHERE {1} 
				ORDER BY [Name]  {2}
			", limit, string.Join(" AND ", where), offset), new { options.Ids, options.Query, options.Offset, options.Count }, commandType: CommandType.Text);
    }

    public int GetCount(RoleListOptionsExtended options)
    {
        // Always returns 0; no query is run.
        return 0;
    }


    public IEnumerable<RoleInfo> GetRoleInfo(RoleListOptionsExtended request)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        // A Count of 0 becomes 20, and this value is written back into the caller's request.
        if (request.Count == 0)
        {
            request.Count = 20;
        }

        var sortDirrection = "";

        // Only SortOrder 1 sorts descending; any other value gives the default ascending order.
        if (request.SortOrder == 1)
        {
            sortDirrection = "DESC";
        }
        var sortFiled = "r.Id";
        // Each sort choice maps to a column name in the SQL. A value not covered by the cases
        // falls back to r.Id.
        switch (request.SortField)
        {
            case RoleSortField.Id:
                sortFiled = "r.Id";
                break;
            case RoleSortField.Name:
                sortFiled = "r.Name";
                break;
            case RoleSortField.DateOfCreate:
                sortFiled = "r.Timestamp";
                break;
            case RoleSortField.ChangeDate:
                sortFiled = "r.ChangeDate";
                break;
            case RoleSortField.UserCount:
                sortFiled = "gr.UserCount";
                break;
        }


        // Conditions fills where and join together, and its clauses refer to the aliases r and gr,
        // which the query below defines.
        Conditions(request, out var where, out var join);
        
        const int statusActual = 1;
        const int statusInactive = 2;
        

        #region sql statement
        #pragma warning disable CA1305
        // The inner JOIN with the per-role user count keeps only roles that have at least one user
        // with status 1 or 2. OFFSET/FETCH always applies, using the default Count of 20 set
        // above.
        var sql = $@"	SELECT r.Id, r.Name,r.Timestamp as DateOfCreate, gr.UserCount, r.OwnerId
							FROM [dbo].[Roles] r 
							JOIN (	SELECT rur.RoleId, Count(*) AS UserCount 
									FROM [dbo].[RoleUserRelations] rur
									JOIN [dbo].[Users] u ON u.Id = rur.UserId
									WHERE u.Status IN ({statusActual},{statusInactive})
									GROUP BY rur.RoleId) gr ON gr.RoleId = r.Id 
							{join}
							{(where.FastAny() ? "WHERE " + string.Join(" AND ", where) : string.Empty)}
							ORDER BY {sortFiled} {sortDirrection}
							OFFSET {request.Offset} ROWS FETCH NEXT {request.Count} ROWS ONLY";
        #endregion

        using var c = GetConnection();
        // Every parameter is supplied even when its condition is absent. Unset dates become
        // DateTime defaults and a null query becomes "%%", but they are only used when Conditions
        // added a clause for them.
        return c.Query<RoleInfo>(sql, new
        {
            createfrom = request.CreateFrom.GetValueOrDefault(),
            createto = request.CreateTo.GetValueOrDefault(),
            changefrom = request.ChangeFrom.GetValueOrDefault(),
            changeto = request.ChangeTo.GetValueOrDefault(),
            like = "%" + request.Query + "%",
            customerids = request.CustomerIds
        }, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// Builds the filter list shared by GetRoleInfo and GetRoleInfoCount. Type, parent, user and
    /// range filters are written into the text, while dates, name and customer filters use
    /// parameters named to match the objects those methods pass.
    /// </summary>
    private static void Conditions(RoleListOptionsExtended request, out List<string> where, out string join)
    {
        where = new List<string>();
        join = string.Empty;

        if (request.Types.FastAny())
        {
            where.Add("r.Type IN (" + string.Join(",", request.Types.Select(x => (int)x)) + ")");
        }

        if (request.ParentIds.FastAny())
        {
            where.Add("r.ParentId IN (" + string.Join(",", request.ParentIds) + ")");
        }
        if (request.UserIds.FastAny())
        {

            // Joining the relation table means a role linked to two of the requested users comes
            // back twice.
            join = "JOIN [dbo].[RoleUserRelations] ur ON ur.RoleId = r.Id ";
            where.Add("ur.UserId IN (" + string.Join(", ", request.UserIds) + ")");
        }

        // Both bounds are exclusive. For example, FromRange 2 and ToRange 5 keep roles with 3 or 4
        // users. ToRange must then have a value, or reading .Value throws
        // InvalidOperationException.
        if (request.FromRange > 0)
        {
            where.Add($"gr.UserCount > {request.FromRange.Value} AND gr.UserCount < {request.ToRange.Value}");
        }

        // All four date filters use strict comparisons, so a role stamped exactly at a bound is
        // left out.
        if (request.CreateFrom.HasValue)
        {
            where.Add("r.Timestamp > @createfrom");
        }

        if (request.CreateTo.HasValue)
        {
            where.Add("r.Timestamp < @createto");
        }

        if (request.ChangeFrom.HasValue)
        {
            where.Add("r.ChangeDate > @changefrom");
        }

        if (request.ChangeTo.HasValue)
        {
            where.Add("r.ChangeDate < @changeto");
        }

        if (!string.IsNullOrEmpty(request.Query))
        {
            where.Add("r.Name like @like");
        }

        if (request.CustomerIds.FastAny())
        {
            where.Add("r.CustomerId IN @customerids");
        }
    }
    public int GetRoleInfoCount(RoleListOptionsExtended request)
    {

        if (request is null)
            throw new ArgumentNullException(nameof(request));



        Conditions(request, out var where, out var join);
      
        const int statusActual = 1;
        const int statusInactive = 2;

        #region sql statement
        #pragma warning disable CA1305
        // This uses a LEFT JOIN where GetRoleInfo uses an inner join, so roles without any user of
        // status 1 or 2 are counted here as well.
        var sql = $@"	SELECT Count(*) 
							FROM [dbo].[Roles] r 
							left JOIN (	SELECT rur.RoleId, Count(*) AS UserCount 
									FROM [dbo].[RoleUserRelations] rur
									JOIN Users u ON u.Id = rur.UserId
									WHERE u.Status IN ({statusActual},{statusInactive})
									GROUP BY rur.RoleId) gr ON gr.RoleId = r.Id 
							{join}
							{(where.FastAny() ? "WHERE " + string.Join(" AND ", where) : string.Empty)}";
        #endregion

        using var c = GetConnection();
        return c.Query<int>(sql, new
        {
            createfrom = request.CreateFrom.GetValueOrDefault(),
            createto = request.CreateTo.GetValueOrDefault(),
            changefrom = request.ChangeFrom.GetValueOrDefault(),
            changeto = request.ChangeTo.GetValueOrDefault(),
            like = "%" + request.Query + "%",
            customerids = request.CustomerIds
        }, commandType: CommandType.Text).First();
    }


    public void Delete(ICollection<long> ids)
    {
        // The array is reused when the caller already passed one; otherwise the ids are copied
        // once.
        var ar = ids as long[] ?? ids.ToArray();

        var list = string.Join(",", ar);

        // One batch removes the roles, their user links and their access rights. The ids are
        // written into the SQL text, so at least one id is required.
        var sql = $"DELETE FROM [dbo].[Roles] WHERE Id IN ({list}); " +
                  $"DELETE FROM [dbo].[RoleUserRelations] WHERE RoleId IN ({list}); " +
                  $"DELETE FROM [dbo].[RoleAccessRights] WHERE RoleId IN ({list});";

        using var c = GetConnection();
        c.Query(sql, commandType: CommandType.Text);
    }


    public void AddUserRole(long userId, ICollection<long> roleIds)
    {
        if (roleIds is null)
            throw new ArgumentNullException(nameof(roleIds));

        var sql = @"INSERT INTO [dbo].[RoleUserRelations]
							   ([RoleId]
							   ,[UserId])
						 SELECT 
							   @RoleId
							   ,@UserId
							   WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[RoleUserRelations] with(nolock) WHERE [RoleId]=@RoleId AND [UserId]=@UserId )";


        using var c = GetConnection();
        // One statement runs per role on the same connection. The NOT EXISTS guard skips links
        // that already exist.
        foreach (var roleId in roleIds)
        {
            c.Execute(sql, new
            {
                roleId,
                userId
            }, commandType: CommandType.Text);
        }
    }

    public void Update(Role role)
    {
        if (role is null)
            throw new ArgumentNullException(nameof(role));

        // A null Name keeps the stored name through ISNULL, while ParentId, OwnerId and CustomerId
        // are always overwritten, even with null. ChangeDate takes the server's UTC time, and Type
        // is never changed.
        var sql = @"UPDATE [dbo].[Roles] SET Name = ISNULL(@name,r.Name), ParentId =@parentId, ChangeDate = GETUTCDATE(), OwnerId = @OwnerId, CustomerId = @customerId FROM [dbo].[Roles] r WHERE r.Id = @id";

        using var c = GetConnection();
        c.Query(sql, new
        {
            role.Name,
            role.ParentId,
            role.Id,
            role.OwnerId,
            role.CustomerId
        }, commandType: CommandType.Text);
    }

    public IEnumerable<CounterContainer<RoleType>> GetRoleTypesWithUsersCount(ICollection<int> customerIds)
    {

        // Null is rejected, but an empty collection is allowed and counts roles of all customers.
        if (customerIds is null)
            throw new ArgumentNullException(nameof(customerIds));

        using var c = GetConnection();
        // Requiring rr.Id turns the left joins into matches only, so roles without users
        // contribute nothing. Users with status -1 are excluded.
        var where = new List<string>() { "rr.Id IS NOT NULL", $"u.Status <> {-1}" };

        if (customerIds.FastAny())
        {
            where.Add("r.CustomerId IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")");
        }


        // The result is one row per role type. Count is the number of user links for that type,
        // and the columns are aliased to Count and Entity to fill CounterContainer.
        var sql = @"	SELECT SUM(case when r.Type IS NULL then 0 else 1 end) as Count, r.Type as Entity
										FROM  [dbo].[Roles] r with(nolock)
										LEFT JOIN [dbo].[RoleUserRelations] rr with(nolock) ON r.Id = rr.RoleId
										LEFT JOIN [dbo].[Users] u with(nolock) ON u.Id = rr.UserId 
										" + SqlHelper.GetWhere(where) + @"
										GROUP BY r.Type";


        return c.Query<CounterContainer<RoleType>>(sql, commandType: CommandType.Text).ToList();
    }

    public void DeleteByCustomer(int customerId)
    {
        var sql = "DELETE FROM [dbo].[Roles] WHERE CustomerId = @customerId";

        using var c = GetConnection();
        c.Query(sql, new {customerId }, commandType: CommandType.Text);
    }

    public IEnumerable<CounterContainer<long>> GetUsersCountByRole(ICollection<long> ids, ICollection<int> customerIds)
    {
        var customersFilter = string.Empty;

        if (customerIds.FastAny())
        {
            // This text is placed inside the Users join condition, ahead of WHERE, so it limits
            // which users are joined and counted.
            customersFilter = "AND u.[CustomerId] IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")";
        }
        
        #pragma warning disable CA1305
        // The result is the number of linked users per role, excluding status -1. Roles without
        // any such user give no row at all.
        var sql =
                "SELECT Count(r.Id) as Count, r.Id as Entity FROM [dbo].[Roles] r with(nolock) " +
                $"JOIN [dbo].[RoleUserRelations] rr with(nolock) ON r.Id = rr.RoleId " +
                $"JOIN [dbo].[Users] u with(nolock) ON u.Id = rr.UserId " +
                $"{customersFilter} " +
                $"WHERE r.Id IN ({ids.ToInJoin(x => x.ToString())})  AND u.Status <> {-1}" +
                $"GROUP BY r.Id";
        #pragma warning restore CA1305

        using var c = GetConnection();
        return c.Query<CounterContainer<long>>(sql, commandType: CommandType.Text);
    }

    public IEnumerable<RoleWithCounter> GetRolesWithUsersCount(int? customerId, ICollection<long> ids, string like = null)
    {
        using var c = GetConnection();

        
        // The subquery counts the link rows of every role, whatever the user's status, and gives 0
        // for roles without links. It is then joined back to Roles to fetch the role's other
        // columns.
        var sql = @"	SELECT gr.[Count], rol.[Name], rol.[Id], rol.[ParentId],rol.[Timestamp],rol.[ChangeDate], rol.[CustomerId], rol.[Type], rol.[OwnerId]
								FROM (	SELECT SUM(case when rr.RoleId IS NULL then 0 else 1 end) as Count, r.Id
										FROM  [dbo].[Roles] r with(nolock)
										LEFT JOIN [dbo].[RoleUserRelations] rr with(nolock) ON r.Id = rr.RoleId
										LEFT JOIN [dbo].[Users] u with(nolock) ON u.Id = rr.UserId 
										GROUP BY r.Id,rr.RoleId) gr
								JOIN [dbo].[Roles] rol with(nolock) ON rol.Id = gr.Id ";

        var where = new List<string>();

        if (customerId.HasValue)
        {
            where.Add("rol.CustomerId = @customerId ");
        }

        // Role ids are written into the text, while the customer id and name pattern are bound as
        // parameters.
        if (ids.FastAny())
        {
            where.Add("rol.[Id] IN (" + string.Join(",", ids) + ")");
        }

        if (!string.IsNullOrEmpty(like))
        {
            where.Add("rol.Name LIKE @like");
        }

        if (where.FastAny())
        {
            sql = sql + " WHERE " + string.Join(" AND ", where);
        }



        // The pattern is always sent as "%" + like + "%", but it is used only when the LIKE clause
        // was added.
        return c.Query<RoleWithCounter>(sql, new { customerId, like = "%" + like + "%" }, commandType: CommandType.Text).ToList();
    }

    public void DeleteUserRole(long userId, ICollection<long> ids)
    {
        // An empty or missing id list returns at once without touching the database.
        if (!ids.FastAny())
        {
            return;
        }

        // Removes the user's links to the listed roles in a single statement, while the roles
        // themselves remain.
        var sql = @"DELETE FROM [dbo].[RoleUserRelations] WHERE [UserId] = @userId AND [RoleId] IN (" + ids.ToInJoin(x => x.ToString()) + ")";

        using var c = GetConnection();
        c.Query(sql, new { userId }, commandType: CommandType.Text);
    }
}
