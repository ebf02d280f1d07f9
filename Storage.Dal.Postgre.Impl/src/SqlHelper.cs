/*
 * Builds PostgreSQL WHERE fragments, as strings, that limit queries to the entities a user can
 * reach. Access comes from personal grants in UserAccessRights, grants to any of the user's roles
 * in RoleAccessRights, or folder ownership, and entities listed for that user in
 * UserAccessExcludes are removed. The request-level entry points pick between a per-row EXISTS
 * form and, for unfiltered document listings that need read access, a precomputed id set. They
 * join the pieces with OR and return an empty string when nothing was produced. User ids, role ids
 * and entity type numbers are inlined as literals, while a few fragments expect named parameters
 * that the caller binds.
 */
using Dapper;
using Storage.Dal.Postgre.Impl.Users;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl;

public static partial class SqlHelper
{
	/// <summary>
	/// A grant whose Type is at or below this value counts as deleted. Every rights filter here
	/// compares against it with &gt;.
	/// </summary>
	private const int DeletedRight = -4096;
	/// <summary>
	/// Grants with a Type at or above this value are the only ones the read-access checks and
	/// readable id sets consider.
	/// </summary>
	private const int ViewRight = 0;
	/// <summary>
	/// When this bit is set in a grant's Type, GetReadAccessCondition rejects that grant.
	/// </summary>
	private const int RestrictRight = 4096;

	/// <summary>
	/// Returns alternative conditions meant to be joined with OR, and field is pasted in unquoted
	/// as the SQL expression that holds the entity id. When both read access and id sets are
	/// requested, the method takes a separate path and returns early. Otherwise it adds a
	/// role-grant EXISTS, then a folder-ownership EXISTS for folders, then a personal-grant EXISTS.
	/// </summary>
	public static List<string> GetConditionRightsExists(this User user, EntityTypes entityTypes,
		string field = "entity.\"Id\"", bool requireReadAccess = false, bool useReadableIdSets = false)
	{
		List<string> conditions = [];
		if (requireReadAccess && useReadableIdSets)
		{
			// Without a user no id-set condition can be built, so the empty list is returned.
			if (user == null)
			{
				return conditions;
			}

			// Matches rows whose id is in the set that GetReadableEntityIds computes, where a role
			// grant outranks a personal one and the read check runs on the resulting Type.
			conditions.Add($"{field} IN (" +
			               GetReadableEntityIds(user, ((int)entityTypes).ToString(),
				               user.Id.ToString()) + ")");
			// Folders the user owns stay reachable without any grant, as a second alternative in
			// the OR.
			if (entityTypes == EntityTypes.Folder)
			{
				conditions.Add($"{field} IN (SELECT dd.\"Id\" FROM public.\"DocumentDirectories\" dd WHERE dd.\"OwnerId\"={user.Id})");
			}

			return conditions;
		}

		// A Type equal to DeletedRight is excluded, for documents and folders as for other entity
		// types.
		string typeCompare = entityTypes == EntityTypes.Document ||
		                     entityTypes == EntityTypes.Folder
			? ">"
			: ">";

		// A null user skips every branch and gets the empty list.
		if (user != null)
		{
			if (user.Roles?.Count > 0)
			{
				// A user with a role of type User or Manager gets no rights filtering on non-User
				// entities when read access is not required. The list is still empty at this
				// point, so the OR-joined result becomes an empty string.
				if (entityTypes != EntityTypes.User && !requireReadAccess && user.Roles.Any(x =>
					    x.Type == RoleType.User || x.Type == RoleType.Manager))
				{
					return conditions;
				}

				// Role ids are joined into a literal IN list, so roles 3 and 7 give IN (3,7). This
				// branch runs only with at least one role, so the list is never empty.
				string ls = string.Join(",", user.Roles.Select(x => x.Id));

				// A role grant counts only if it is not deleted, passes the shared read check when
				// read access is required, and has no exclude row for this user, so an exclude
				// overrides any role grant.
				conditions.Add(
					$"EXISTS (SELECT rar.\"EntityId\" FROM public.\"RoleAccessRights\" rar " +
					$" WHERE rar.\"EntityId\"={field} AND rar.\"EntityType\"={(int)entityTypes} AND rar.\"RoleId\" IN ({ls}) AND rar.\"Type\"{typeCompare}{DeletedRight} " +
					$"{(requireReadAccess ? " AND " + GetSharedReadAccessCondition("rar", user, true) + " " : string.Empty)}" +
					$"     AND NOT EXISTS ( " +
					$"          SELECT 1 FROM public.\"UserAccessExcludes\" uae " +
					$"          WHERE uae.\"EntityId\" = rar.\"EntityId\" " +
					$"           AND uae.\"UserId\" = {user.Id} " +
					$"           AND uae.\"EntityType\" = {(int)entityTypes} " +
					$"     ) )");
			}

			switch (entityTypes)
			{
				case EntityTypes.Folder:
					conditions.Add($"EXISTS (SELECT dd.\"Id\" FROM public.\"DocumentDirectories\" dd " +
					               $" WHERE dd.\"Id\"={field} AND " +
					               $" dd.\"OwnerId\"={user.Id})");
					break;
				case EntityTypes.User:
					break;
			}

			// The personal-grant check is added for every non-null user and uses the same deleted
			// threshold and exclude rule as the role check.
			conditions.Add($"EXISTS (SELECT uar.\"EntityId\" FROM public.\"UserAccessRights\" uar " +
			               $" WHERE uar.\"EntityId\"={field} AND uar.\"EntityType\"={(int)entityTypes} AND uar.\"UserId\"={user.Id} AND uar.\"Type\"{typeCompare}{DeletedRight} " +
			               $"{(requireReadAccess ? " AND " + GetSharedReadAccessCondition("uar", user, false) + " " : string.Empty)}" +
			               $"     AND NOT EXISTS ( " +
			               $"          SELECT 1 FROM public.\"UserAccessExcludes\" uae " +
			               $"          WHERE uae.\"EntityId\" = uar.\"EntityId\" " +
			               $"           AND uae.\"UserId\" = {user.Id} " +
			               $"           AND uae.\"EntityType\" = {(int)entityTypes} " +
			               $"     ) ) ");
		}

		return conditions;
	}

	/// <summary>
	/// Returns a SELECT of distinct entity ids granted to the user directly, joined by UNION with
	/// ids granted to the user's roles when there are any. Excluded entities are removed from each
	/// half. The text uses :userId and :type placeholders that the caller must bind. A null user
	/// yields an empty string.
	/// </summary>
	public static string GetSharedEntityIds(this User user, DynamicParameters p, bool requireReadAccess = false)
	{
		if (user == null)
		{
			return string.Empty;
		}

		// The trailing {0} is a string.Format slot for the role branch, so the pattern must hold
		// no other braces or Format would read them as placeholders too.
		string sqlPattern = $"SELECT DISTINCT ua.\"EntityId\" FROM public.\"UserAccessRights\" AS ua " +
		                    $" WHERE ua.\"UserId\" = :userId AND ua.\"EntityType\"=:type " +
		                    $" AND ua.\"Type\">{DeletedRight} " +
		                    $"{(requireReadAccess ? " AND " + GetSharedReadAccessCondition("ua", user, false) + " " : string.Empty)}" +
		                    $"AND NOT EXISTS ( " +
		                    $" SELECT 1 FROM public.\"UserAccessExcludes\" AS uae " +
		                    $" WHERE uae.\"EntityId\" = ua.\"EntityId\" AND uae.\"UserId\" = :userId AND uae.\"EntityType\" = :type ) " +
		                    "{0} ";

		if (user.Roles.FastAny())
		{
			string ls = string.Join(",", user.Roles.Select(x => x.Id));

			sqlPattern = string.Format(sqlPattern,
				$" UNION SELECT DISTINCT ra.\"EntityId\" FROM public.\"RoleAccessRights\" AS ra " +
				$" WHERE ra.\"RoleId\" IN({ls}) AND ra.\"EntityType\"=:type" +
				$" AND ra.\"Type\">{DeletedRight} " +
				$"{(requireReadAccess ? " AND " + GetSharedReadAccessCondition("ra", user, true) + " " : string.Empty)}" +
				"AND NOT EXISTS ( " +
				" SELECT 1 FROM public.\"UserAccessExcludes\" AS uae " +
				" WHERE uae.\"EntityId\" = ra.\"EntityId\" AND uae.\"UserId\" = :userId AND uae.\"EntityType\" = :type ) ");
		}
		else
		{
			// Without roles the slot is filled with nothing, which leaves only the personal-grant
			// query.
			sqlPattern = string.Format(sqlPattern, "");
		}

		return sqlPattern;
	}

	/// <summary>
	/// Tests one Type column. It must be at least ViewRight and have the RestrictRight bit clear,
	/// and it must either be zero once the bits of 57344 are masked off or share a bit with
	/// allowedMask. For example, Type 0 passes (0 &gt;= 0, no restrict bit, masked value 0), while
	/// Type 4096 fails on the restrict bit.
	/// </summary>
	private static string GetReadAccessCondition(string alias)
	{
		string rightsField = $"{alias}.\"Type\"";
		int allowedMask = 783;
		int accessLevelsMask = ~57344;
		string readableCondition = $"({rightsField} >= {ViewRight} AND ({rightsField} & {RestrictRight}) = 0 " +
		                           $"AND (({rightsField} & {accessLevelsMask}) = {ViewRight} OR ({rightsField} & {allowedMask}) <> 0))";

		return "(" + readableCondition + ")";
	}

	/// <summary>
	/// Extends the read check so that a row is skipped when one of the user's roles has a grant
	/// with Type at or above ViewRight on the same entity. For personal rows (isRole false) any
	/// such role grant wins. For role rows only a strictly higher Type does, so with role rows of
	/// Type 1 and Type 2 for one entity only the Type 2 row is judged. With no roles the plain read
	/// check is returned.
	/// </summary>
	private static string GetSharedReadAccessCondition(string alias, User user, bool isRole)
	{
		string readableCondition = GetReadAccessCondition(alias);
		if (user.Roles?.Count > 0)
		{
			string ls = string.Join(",", user.Roles.Select(x => x.Id));
			readableCondition += $" AND NOT EXISTS (SELECT 1 FROM public.\"RoleAccessRights\" read_role " +
			                     $"WHERE read_role.\"EntityId\"={alias}.\"EntityId\" AND read_role.\"EntityType\"={alias}.\"EntityType\" " +
			                     $"AND read_role.\"RoleId\" IN ({ls}) AND read_role.\"Type\">={ViewRight}" +
			                     $"{(isRole ? " AND read_role.\"Type\">" + alias + ".\"Type\"" : string.Empty)}" +
			                     ")";
		}

		return "(" + readableCondition + ")";
	}

	/// <summary>
	/// Builds a query of the entity ids the user can read. The CTE takes, per entity, the highest
	/// Type among the user's role grants at or above ViewRight, and personal grants are used only
	/// for entities with no such role row. The read check then runs on that resulting Type, and the
	/// user's excludes are removed. entityTypeSql and userIdSql are pasted in as SQL text.
	/// </summary>
	private static string GetReadableEntityIds(User user, string entityTypeSql, string userIdSql)
	{
		// With no roles the CTE is an empty set with typed columns, so the later UNION ALL and NOT
		// EXISTS still parse and every personal grant is used.
		string readableEntities = user.Roles?.Count > 0
			? $"SELECT ra.\"EntityId\", MAX(ra.\"Type\") AS \"Type\" FROM public.\"RoleAccessRights\" ra " +
			  $"WHERE ra.\"EntityType\"={entityTypeSql} AND ra.\"RoleId\" IN ({string.Join(",", user.Roles.Select(x => x.Id))}) " +
			  $"AND ra.\"Type\">={ViewRight} GROUP BY ra.\"EntityId\""
			: "SELECT NULL::bigint AS \"EntityId\", NULL::integer AS \"Type\" WHERE FALSE";

		return
			"WITH readable_roles AS (" + readableEntities + ") " +
			"SELECT effective.\"EntityId\" FROM (" +
			"SELECT rr.\"EntityId\", rr.\"Type\" FROM readable_roles rr " +
			"UNION ALL " +
			"SELECT ua.\"EntityId\", ua.\"Type\" FROM public.\"UserAccessRights\" ua " +
			$"WHERE ua.\"UserId\"={userIdSql} AND ua.\"EntityType\"={entityTypeSql} AND ua.\"Type\">={ViewRight} " +
			"AND NOT EXISTS (SELECT 1 FROM readable_roles rr WHERE rr.\"EntityId\"=ua.\"EntityId\")" +
			") effective WHERE " + GetReadAccessCondition("effective") + " AND NOT EXISTS " +
			$"(SELECT 1 FROM public.\"UserAccessExcludes\" uae WHERE uae.\"UserId\"={userIdSql} AND uae.\"EntityType\"={entityTypeSql} AND uae.\"EntityId\"=effective.\"EntityId\")";
	}

	/// <summary>
	/// IN-based counterpart of the rights check, where role and personal grants count whenever they
	/// are not deleted, with no read check and no exclude filtering. A null user gets an empty
	/// list.
	/// </summary>
	private static List<string> GetConditionRightsIds(this User user, EntityTypes entityTypes,
		string field = "entity.\"Id\"")
	{
		List<string> conditions = [];
		if (user != null)
		{
			if (user.Roles?.Count > 0)
			{
				string ls = string.Join(",", user.Roles.Select(x => x.Id));
				conditions.Add(
					$"{field} IN (SELECT rar.\"EntityId\" FROM public.\"RoleAccessRights\" AS rar " +
					$" WHERE rar.\"EntityId\"={field} AND rar.\"EntityType\"={(int)entityTypes} AND rar.\"RoleId\" IN ({ls}) AND rar.\"Type\">{DeletedRight})");
			}

			conditions.Add(
				$"{field} IN (SELECT uar.\"EntityId\" FROM public.\"UserAccessRights\" AS  uar " +
				$" WHERE uar.\"EntityId\"={field} AND uar.\"EntityType\"={(int)entityTypes} AND uar.\"UserId\"={user.Id} AND uar.\"Type\">{DeletedRight})");
		}

		return conditions;
	}

	/// <summary>
	/// Wraps the OR-joined conditions in parentheses so the result can be ANDed into a larger
	/// WHERE, and an empty list gives an empty string. A null request throws ArgumentNullException.
	/// </summary>
	public static string GetConditionAccessRightsExists(this GetWithAccessRights request, EntityTypes entityTypes,
		string field = "entity.\"Id\"", bool requireReadAccess = false)
	{
		ArgumentNullException.ThrowIfNull(request);
		bool useReadableIdSets = ShouldUseReadableIdSets(request, requireReadAccess);
		List<string> conditions = GetConditionRightsExists(request.User, entityTypes, field, requireReadAccess, useReadableIdSets);
		if (conditions.FastAny())
		{
			return "(" + string.Join(" OR ", conditions) + ")";
		}

		return string.Empty;
	}

	/// <summary>
	/// Chooses the id-set path only for document requests that need read access and have no
	/// computed scope types and no directory, id, file id or name filter. In that case the set
	/// covers all of the user's readable documents at once.
	/// </summary>
	internal static bool ShouldUseReadableIdSets(this GetWithAccessRights request, bool requireReadAccess)
	{
		if (!requireReadAccess)
		{
			return false;
		}

		if (request is not GetDocument document)
		{
			return false;
		}

		return document.ComputedScopeTypes == DirectoryType.None
		       && document is
		       {
			       DirectoryType: null,
			       DirectoryId: null,
			       DirectoryIds: null or { Length: <= 0 },
			       Id: null,
			       Ids: null or { Length: <= 0 },
			       FileIds: null or { Length: <= 0 },
			       Like: null or "",
			       NamePattern: null or ""
		       };
	}

	/// <summary>
	/// Uses the same OR wrapping as GetConditionAccessRightsExists but over the IN conditions, and
	/// a request without a user gets an empty string before any condition is built.
	/// </summary>
	public static string GetConditionAccessRights(this GetWithAccessRights request, EntityTypes entityTypes,
		string field = "entity.\"Id\"")
	{
		ArgumentNullException.ThrowIfNull(request);

		if (request.User == null)
		{
			return string.Empty;
		}

		List<string> conditions = GetConditionRightsIds(request.User, entityTypes, field);
		if (conditions.FastAny())
		{
			return "(" + string.Join(" OR ", conditions) + ")";
		}

		return string.Empty;
	}

	/// <summary>
	/// This overload for a bare user uses the default entity."Id" field and never requires read
	/// access, so it never takes the id-set path.
	/// </summary>
	public static string GetConditionAccessRightsExists(this User request, EntityTypes entityTypes)
	{
		List<string> conditions = GetConditionRightsExists(request, entityTypes, requireReadAccess: false);
		if (conditions.FastAny())
		{
			return "(" + string.Join(" OR ", conditions) + ")";
		}

		return string.Empty;
	}

	/// <summary>
	/// Rejects rows whose directory is one of the :excludedDirectoryRootIds roots or any directory
	/// that DirectoryHierarchies lists under one of them. The caller must bind that array
	/// parameter, and directoryField is inserted as raw SQL.
	/// </summary>
	public static string GetNotInExcludedDirectoryTreeCondition(string directoryField)
	{
		return $"NOT EXISTS (SELECT 1 FROM " +
		       "(SELECT unnest(:excludedDirectoryRootIds) AS \"Id\" " +
		       "UNION SELECT excluded_tree.\"DirectoryId\" " +
		       "FROM public.\"DirectoryHierarchies\" excluded_tree " +
		       "WHERE excluded_tree.\"ParentId\" = ANY(:excludedDirectoryRootIds) OFFSET 0) excluded " +
		       $"WHERE excluded.\"Id\" = {directoryField})";
	}

	/// <summary>
	/// Prefixes the conditions with WHERE and joins them by type, AND by default. An empty list
	/// gives an empty string, so the clause can be appended unconditionally.
	/// </summary>
	public static string GetWhere(this List<string> condition, string type = " AND ")
	{
		if (condition.FastAny())
		{
			return " WHERE " + string.Join(type, condition);
		}

		return string.Empty;
	}

	/// <summary>
	/// Works like GetWhere but without the WHERE keyword, for nesting inside a larger condition.
	/// </summary>
	public static string JoinWhere(this List<string> condition, string type = " AND ")
	{
		if (condition.FastAny())
		{
			return string.Join(type, condition);
		}

		return string.Empty;
	}

	/// <summary>
	/// Comma-joins sort expressions after ORDER BY, and an empty list adds no ordering.
	/// </summary>
	public static string GetOrder(this List<string> condition)
	{
		if (condition.FastAny())
		{
			return " ORDER BY " + string.Join(",", condition);
		}

		return string.Empty;
	}
}
