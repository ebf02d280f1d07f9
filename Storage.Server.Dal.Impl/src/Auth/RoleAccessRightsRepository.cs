/*
 * Stores and queries dbo.RoleAccessRights rows, each linking a role, read back as PrincipalId, to
 * an entity id and type, with an access type and an owner. Save upserts item by item on the key of
 * role, entity id and entity type. The reads filter by owner, by roles, by entity ids or by a
 * single entity, and the two Delete overloads remove rows either by entity or by entity and role.
 * Each method opens and disposes its own connection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Impl.Auth
{
	public sealed class RoleAccessRightsRepository : RepositoryBase, IRoleAccessRightsRepository
	{
		public RoleAccessRightsRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Items are written in order on one connection with no transaction. If an item lacks
		/// OwnerId, ApiException BadRequest is thrown after the earlier items are already stored.
		/// The same list is returned unchanged.
		/// </summary>
		public List<RoleAccessRight> Save(List<RoleAccessRight> items)
		{
			System.ArgumentNullException.ThrowIfNull(items, nameof(items));

			using (var connection = GetConnection())
			{
				foreach (var item in items)
				{
					if (!item.OwnerId.HasValue)
					{
						throw new ApiException(ApiStatusCode.BadRequest, "Owner id can not be null");
					}

					// Updates the row with the same role, entity id and entity type, and inserts
					// one only if no row changed. The key columns are set to their own values, so
					// an update changes only Type and keeps the stored OwnerId.
					connection.Query(@"
						UPDATE [dbo].[RoleAccessRights]
				  		SET [RoleId] = @roleId, [EntityId] = @entityId, [EntityType] = @entityType, [Type] = @accessType
							WHERE [RoleId] = @roleId AND [EntityId] = @entityId AND [EntityType] = @entityType;
						IF @@ROWCOUNT = 0 BEGIN 
				  		INSERT INTO [dbo].[RoleAccessRights] ([RoleId], [EntityId], [EntityType], [Type],[OwnerId])
				  			VALUES (@roleId, @entityId, @entityType, @accessType,@OwnerId);
				  	END;
					",
						new
						{
							roleId = item.PrincipalId,
							entityId = item.EntityId,
							entityType = item.EntityType,
							accessType = (int)item.Type,
							item.OwnerId
						});
				}
			}

			return items;
		}

		public List<RoleAccessRight> GetByOwner(long ownerId, EntityTypes type)
		{
			const string query = @"SELECT
					   [RoleId] as PrincipalId
					  ,[EntityId]
					  ,[EntityType]
					  ,[Type]
					  ,[Timestamp],[OwnerId]
				  FROM [dbo].[RoleAccessRights] with(nolock) where [OwnerId] = @ownerId and [EntityType]=@Type";

			using (var connection = GetConnection())
			{
				// Dapper sends the enum as its underlying integer value.
				return connection.Query<RoleAccessRight>(query, new { ownerId, Type = type }).ToList();
			}
		}

		public List<RoleAccessRight> GetByRole(ICollection<long> roleIds, EntityTypes type)
		{
			const string query = @"SELECT
					   [RoleId] as PrincipalId
					  ,[EntityId]
					  ,[EntityType]
					  ,[Type]
					  ,[Timestamp],[OwnerId]
				  FROM [dbo].[RoleAccessRights] with(nolock) where [RoleId] IN @roleIds and [EntityType]=@Type";

			using (var connection = GetConnection())
			{
				return connection.Query<RoleAccessRight>(query, new {roleIds, Type = type}).ToList();
			}
		}

		public IEnumerable<RoleAccessRight> GetByEntityIds(EntityTypes entityType, ICollection<long> entityIds)
		{
			// The ids are joined into the text, so {4, 9} gives "IN(4,9)".
			string query = @"
				SELECT 
					 [RoleId] as PrincipalId
					,[EntityId]
					,[EntityType]
					,[Type]
					,[Timestamp],[OwnerId]
				FROM [dbo].[RoleAccessRights] WITH(nolock) 
				WHERE [EntityType] = @entityType AND EntityId  IN(" + string.Join(",", entityIds) + ")";
			using (var connection = GetConnection())
			{
				// Dapper buffers results by default, so the rows are read before the connection is
				// disposed.
				return connection.Query<RoleAccessRight>(query, new
				{
					entityType = (int)entityType
				});
			}
		}

		public async Task<IEnumerable<RoleAccessRight>> GetAsync(ICollection<long> roleIds, EntityTypes type,
			ICollection<long> entityIds, ISessionContext context = null)
		{
			const string query = @"SELECT 
       				   [RoleId] as PrincipalId
					  ,[EntityId]
					  ,[EntityType]
					  ,[Type]
					  ,[Timestamp],[OwnerId]
				  FROM [dbo].[RoleAccessRights] with(nolock) where [RoleId] IN @roleIds and [EntityType]=@Type AND EntityId IN @entityIds";

			using (var connection = GetConnection())
			{
				// The query runs on a task started by StartNew. The await completes inside the
				// using block, so the connection is disposed only after the query ends.
				return await Task.Factory.StartNew(() => connection.Query<RoleAccessRight>(query, new
				{
					roleIds,
					Type = (int) type,
					entityIds
				})).ConfigureAwait(false);
			}
		}

		public IEnumerable<RoleAccessRight> GetByEntityId(EntityTypes entityType, long entityId)
		{
			using (var connection = GetConnection())
			{
				return connection.Query<RoleAccessRight>(@"
				SELECT 
					 [RoleId] as PrincipalId
					,[EntityId]
					,[EntityType]
					,[Type]
					,[Timestamp],[OwnerId]
				FROM [dbo].[RoleAccessRights] WITH(nolock) 
				WHERE [EntityType] = @entityType AND EntityId = @entityId
			", new
				{
					entityType = (int) entityType,
					entityId = entityId
				});
			}
		}

		public List<long> GetRolesByEntity(long entityId, EntityTypes entityType)
		{
			// Returns only the RoleId column, giving one entry per matching row and an empty list
			// when none match.
			const string query = @"SELECT [RoleId] FROM [dbo].[RoleAccessRights] WHERE [EntityId] = @id AND [EntityType] = @type";
			using (var connection = GetConnection())
				return connection.Query<long>(query, new
				{
					id = entityId,
					type = entityType
				}).ToList();
		}

		public bool Delete(EntityTypes entityType, ICollection<long> entityIds)
		{
			const string query = @"DELETE FROM [dbo].[RoleAccessRights] WHERE [EntityType] = @entityType AND [EntityId] IN @entityIds";

			using (var connection = GetConnection())
			{
				// True when at least one row was removed, false when nothing matched.
				return connection.Execute(query, new
				{
					entityType,
					entityIds
				}) > 0;
			}
		}

		public bool Delete(EntityTypes entityType, long entityId, ICollection<long> roleIds)
		{
			const string query = @"DELETE FROM [dbo].[RoleAccessRights] WHERE [RoleId] IN @roleIds  AND [EntityId] = @entityId AND [EntityType] = @entityType";

			using (var connection = GetConnection())
			{
				// Removes rows of the listed roles for this one entity only; other roles' rights
				// on it stay.
				return connection.Execute(query, new
				{
					entityType,
					entityId,
					roleIds
				}) > 0;
			}
		}
	}
}
