using System.Data;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Impl;

/// <summary>
/// T-SQL fragments shared by the SQL Server repositories: WHERE clauses, access-right filters and
/// paged queries.
/// </summary>
public static class SqlHelper
{
	/// <summary>
	/// A grant whose Type is at or below this value counts as deleted.
	/// </summary>
	private const int DeletedRight = -4096;

	/// <summary>
	/// Access paths of the user to entities of one type (role rights, folder ownership, personal
	/// rights), each an EXISTS over <paramref name="field"/>; empty for no user.
	/// </summary>
	private static List<string> GetConditionRightsExists(this User user, EntityTypes entityTypes, string field = "entity.[Id]")
	{
		var conditions = new List<string>();
		if (user == null)
		{
			return conditions;
		}

		if (user.Roles?.Count > 0)
		{
			var roleIds = string.Join(",", user.Roles.Select(x => x.Id));
			conditions.Add("EXISTS (SELECT rar.[EntityId] FROM [dbo].[RoleAccessRights] rar with(nolock) " +
			               $" WHERE rar.[EntityId]={field} AND rar.[EntityType]={(int)entityTypes} AND rar.[RoleId] IN ({roleIds}) AND rar.[Type]>{DeletedRight} " +
			               "  AND NOT EXISTS (SELECT 1 FROM [dbo].[UserAccessExcludes] uae with(nolock) " +
			               $"   WHERE uae.[EntityId]=rar.[EntityId] AND uae.[UserId]={user.Id} AND uae.[EntityType]={(int)entityTypes}))");
		}

		// Folder owners see their own folders even without an explicit grant.
		if (entityTypes == EntityTypes.Directory)
		{
			conditions.Add($"EXISTS (SELECT dd.[Id] FROM [dbo].[DocumentDirectories] dd with(nolock) WHERE dd.[Id]={field} AND dd.[OwnerId]={user.Id})");
		}

		conditions.Add("EXISTS (SELECT uar.[EntityId] FROM [dbo].[UserAccessRights] uar with(nolock) " +
		               $" WHERE uar.[EntityId]={field} AND uar.[EntityType]={(int)entityTypes} AND uar.[UserId]={user.Id} AND uar.[Type]>{DeletedRight} " +
		               "  AND NOT EXISTS (SELECT 1 FROM [dbo].[UserAccessExcludes] uae with(nolock) " +
		               $"   WHERE uae.[EntityId]=uar.[EntityId] AND uae.[UserId]={user.Id} AND uae.[EntityType]={(int)entityTypes}))");

		return conditions;
	}

	/// <summary>
	/// The same access paths as IN lists over entity.[Id].
	/// </summary>
	private static List<string> GetConditionRightsIds(this User user, EntityTypes entityTypes, string field = "entity.[Id]")
	{
		var conditions = new List<string>();
		if (user == null)
		{
			return conditions;
		}

		if (user.Roles?.Count > 0)
		{
			var roleIds = string.Join(",", user.Roles.Select(x => x.Id));
			conditions.Add($"{field} IN (SELECT rar.[EntityId] FROM [dbo].[RoleAccessRights] rar with(nolock) " +
			               $" WHERE rar.[EntityType]={(int)entityTypes} AND rar.[RoleId] IN ({roleIds}) AND rar.[Type]>{DeletedRight})");
		}

		conditions.Add($"{field} IN (SELECT uar.[EntityId] FROM [dbo].[UserAccessRights] uar with(nolock) " +
		               $" WHERE uar.[EntityType]={(int)entityTypes} AND uar.[UserId]={user.Id} AND uar.[Type]>{DeletedRight})");

		return conditions;
	}

	/// <summary>
	/// Query of the ids of entities shared with the user personally or through the user's roles,
	/// minus the user's exclusions. The caller binds @userId and @type; empty for no user.
	/// </summary>
	public static string GetSharedEntityIds(this User user, DynamicParameters p)
	{
		if (user == null)
		{
			return string.Empty;
		}

		var sql = "SELECT DISTINCT ua.[EntityId] FROM [dbo].[UserAccessRights] ua with(nolock) " +
		          $" WHERE ua.[UserId]=@userId AND ua.[EntityType]=@type AND ua.[Type]>{DeletedRight} " +
		          " AND NOT EXISTS (SELECT 1 FROM [dbo].[UserAccessExcludes] uae with(nolock) " +
		          "  WHERE uae.[EntityId]=ua.[EntityId] AND uae.[UserId]=@userId AND uae.[EntityType]=@type) ";

		if (user.Roles.FastAny())
		{
			var roleIds = string.Join(",", user.Roles.Select(x => x.Id));
			sql += " UNION SELECT DISTINCT ra.[EntityId] FROM [dbo].[RoleAccessRights] ra with(nolock) " +
			       $" WHERE ra.[RoleId] IN ({roleIds}) AND ra.[EntityType]=@type AND ra.[Type]>{DeletedRight} " +
			       " AND NOT EXISTS (SELECT 1 FROM [dbo].[UserAccessExcludes] uae with(nolock) " +
			       "  WHERE uae.[EntityId]=ra.[EntityId] AND uae.[UserId]=@userId AND uae.[EntityType]=@type) ";
		}

		return sql;
	}

	/// <summary>
	/// Rights filter of the request's user over <paramref name="field"/>, the access paths OR-ed in
	/// parentheses; empty when the request has no user.
	/// </summary>
	public static string GetConditionAccessRightsExists(this GetWithAccessRights request, EntityTypes entityTypes, string field = "entity.[Id]")
	{
		ArgumentNullException.ThrowIfNull(request);

		var conditions = GetConditionRightsExists(request.User, entityTypes, field);
		return conditions.FastAny() ? $"({string.Join(" OR ", conditions)})" : string.Empty;
	}

	/// <summary>
	/// Rights filter of the request's user as IN lists over <paramref name="field"/>; empty when the
	/// request has no user.
	/// </summary>
	public static string GetConditionAccessRights(this GetWithAccessRights request, EntityTypes entityTypes, string field = "entity.[Id]")
	{
		ArgumentNullException.ThrowIfNull(request);

		var conditions = GetConditionRightsIds(request.User, entityTypes, field);
		return conditions.FastAny() ? $"({string.Join(" OR ", conditions)})" : string.Empty;
	}

	/// <summary>
	/// Rights filter of the user over entity.[Id]; empty for no user.
	/// </summary>
	public static string GetConditionAccessRightsExists(this User request, EntityTypes entityTypes)
	{
		var conditions = GetConditionRightsExists(request, entityTypes);
		return conditions.FastAny() ? $"({string.Join(" OR ", conditions)})" : string.Empty;
	}

	/// <summary>
	/// " WHERE a AND b", or an empty string when there are no conditions.
	/// </summary>
	public static string GetWhere(this List<string> condition, string type = " AND ")
	{
		return condition.FastAny() ? $" WHERE {string.Join(type, condition)}" : string.Empty;
	}

	/// <summary>
	/// The conditions joined without the WHERE keyword, to be put inside a larger clause.
	/// </summary>
	public static string JoinWhere(this List<string> condition, string type = " AND ")
	{
		return condition.FastAny() ? string.Join(type, condition) : string.Empty;
	}

	/// <summary>
	/// Runs a paged query. <paramref name="query"/> holds a {0} placeholder for the selected
	/// columns and ends with its ORDER BY; the page is cut with OFFSET/FETCH and the total count is
	/// read over the same query. Without paging every row is returned.
	/// </summary>
	/// <param name="paging">Offset and page size, or null for all rows</param>
	/// <param name="fields">Column list put in place of {0}</param>
	/// <param name="query">SELECT {0} FROM ... ORDER BY ...</param>
	/// <param name="connection">Connection to run on</param>
	/// <param name="param">Parameters of the query (an object or DynamicParameters)</param>
	public static EnumerablePaging<T> ExecPaging<T>(QueryPaging paging, string fields, string query, IDbConnection connection, object param)
	{
		var parameters = new DynamicParameters(param);

		if (paging == null || paging.PageSize < 1)
		{
			var all = connection.Query<T>(string.Format(query, fields), parameters, commandTimeout: 300, commandType: CommandType.Text).ToList();
			return new EnumerablePaging<T>
			{
				TotalCount = all.Count,
				Data = all
			};
		}

		parameters.Add("@PagingOffset", paging.Offset);
		parameters.Add("@PagingPageSize", paging.PageSize);

		// ORDER BY inside a derived table is allowed together with OFFSET.
		var countSql = $"SELECT COUNT(*) FROM ({string.Format(query, "1 AS [PagingRow]")} OFFSET 0 ROWS) AS [PagingCount]";
		var pageSql = $"{string.Format(query, fields)} OFFSET @PagingOffset ROWS FETCH NEXT @PagingPageSize ROWS ONLY";

		var totalCount = connection.ExecuteScalar<long>(countSql, parameters, commandTimeout: 300, commandType: CommandType.Text);
		var data = connection.Query<T>(pageSql, parameters, commandTimeout: 300, commandType: CommandType.Text).ToList();

		return new EnumerablePaging<T>
		{
			TotalCount = totalCount,
			Data = data
		};
	}
}
