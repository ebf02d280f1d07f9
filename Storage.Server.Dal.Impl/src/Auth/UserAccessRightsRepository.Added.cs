/*
 * Reads the access rights of users and roles from two tables into one CommonAccessRight shape.
 * PrincipalId holds the user or role id, and the constant Kind column tells the two apart. Each
 * method builds one SELECT per table over the shared column lists, joins them with UNION and runs
 * the text through Dapper on a fresh connection. Id lists are passed as table parameters, which
 * the SQL reads with SELECT [Id].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Impl.Auth
{
	public sealed partial class UserAccessRightsRepository
	{
		/// <summary>
		/// Both column lists must keep the same order and types because their SELECTs are combined
		/// with UNION. The constant Kind also stops a user row and a role row with otherwise equal
		/// values from being merged as duplicates.
		/// </summary>
		private const string CommonUserRightColumns = "[UserId] AS PrincipalId, [EntityId], [EntityType], [Type], [Timestamp], [OwnerId], 1 AS Kind";
		private const string CommonRoleRightColumns = "[RoleId] AS PrincipalId, [EntityId], [EntityType], [Type], [Timestamp], [OwnerId], 0 AS Kind";

		/// <summary>
		/// Rights of the given users (Kind 1) and roles (Kind 0) on entities of one type; empty when
		/// both lists are empty.
		/// </summary>
		public async Task<IEnumerable<CommonAccessRight>> GetCommonByUserAsync(ICollection<long> ownerIds, ICollection<long> roleIds, EntityTypes entityType)
		{
			if (!ownerIds.FastAny() && !roleIds.FastAny())
			{
				return Array.Empty<CommonAccessRight>();
			}

			// Only a non-empty list contributes a SELECT. With a single entry, the UNION join
			// leaves that one query unchanged.
			var queries = new List<string>(2);
			if (ownerIds.FastAny())
			{
				queries.Add($"SELECT {CommonUserRightColumns} FROM [dbo].[UserAccessRights] with(nolock) WHERE [UserId] IN (SELECT [Id] FROM @ownerIds) AND [EntityType]=@entityType");
			}

			if (roleIds.FastAny())
			{
				queries.Add($"SELECT {CommonRoleRightColumns} FROM [dbo].[RoleAccessRights] with(nolock) WHERE [RoleId] IN (SELECT [Id] FROM @roleIds) AND [EntityType]=@entityType");
			}

			using var connection = GetConnection();
			// Both table parameters are always sent, even when their SELECT was left out. A null
			// list is replaced by an empty one before ToLongIds.
			return await connection.QueryAsync<CommonAccessRight>(string.Join(" UNION ", queries), new
			{
				entityType = (int)entityType,
				ownerIds = (ownerIds ?? Array.Empty<long>()).ToLongIds(x => x),
				roleIds = (roleIds ?? Array.Empty<long>()).ToLongIds(x => x)
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// User rights (Kind 1) and role rights (Kind 0) on the given entities; empty for no ids.
		/// </summary>
		public async Task<IEnumerable<CommonAccessRight>> GetCommonAsync(EntityTypes entityType, ICollection<long> entityIds)
		{
			if (!entityIds.FastAny())
			{
				return Array.Empty<CommonAccessRight>();
			}

			// The same @entityIds table filters both tables. UNION can only drop repeated rows
			// within one Kind, since Kind differs between the two halves.
			var query = $"SELECT {CommonUserRightColumns} FROM [dbo].[UserAccessRights] with(nolock) WHERE [EntityType]=@entityType AND [EntityId] IN (SELECT [Id] FROM @entityIds)" +
			            " UNION " +
			            $"SELECT {CommonRoleRightColumns} FROM [dbo].[RoleAccessRights] with(nolock) WHERE [EntityType]=@entityType AND [EntityId] IN (SELECT [Id] FROM @entityIds)";

			using var connection = GetConnection();
			return await connection.QueryAsync<CommonAccessRight>(query, new
			{
				entityType = (int)entityType,
				entityIds = entityIds.ToLongIds(x => x)
			}).ConfigureAwait(false);
		}
	}
}
