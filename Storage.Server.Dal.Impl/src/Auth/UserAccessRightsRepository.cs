/*
 * Reads, upserts and deletes rows of the UserAccessRights table through Dapper. Each method that
 * runs a query opens its own connection from the base class and disposes it before returning. Rows
 * map to UserAccessRight, and the UserId column is aliased to PrincipalId so that Dapper fills
 * that property. Entity types reach SQL as their integer values. One query also adds users who
 * reach an entity through role membership, by joining RoleAccessRights with RoleUserRelations.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Entities;
using static Storage.Server.Dal.Impl.DataTableExtensions;

namespace Storage.Server.Dal.Impl.Auth
{
	public sealed partial class UserAccessRightsRepository : RepositoryBase, IUserAccessRightsRepository
	{
		/// <summary>
		/// Binds the repository to the StorageServerConnection setting from ConstsRepositories.
		/// </summary>
		public UserAccessRightsRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		public List<UserAccessRight> Save(List<UserAccessRight> items)
		{
			if (items == null)
				throw new ArgumentNullException(nameof(items));
			using var connection = GetConnection();
			foreach (var item in items)
			{
				connection.Query($@"
				UPDATE [dbo].[UserAccessRights]
			  		SET [UserId] = @userId, [EntityId] = @entityId, [EntityType] = @entityType, [Type] = @accessType
					WHERE [UserId] = @userId AND [EntityId] = @entityId AND [EntityType] = @entityType;
				IF @@ROWCOUNT = 0 BEGIN 
			  		INSERT INTO [dbo].[UserAccessRights] ([UserId], [EntityId], [EntityType], [Type],[OwnerId])
			  			VALUES (@userId, @entityId, @entityType, @accessType,@ownerId);
			  	END;
			", new { userId = item.PrincipalId, entityId = item.EntityId, entityType = item.EntityType, accessType = (int)item.Type, item.OwnerId });
			}

			return items;
		}

		/// <summary>
		/// Returns every right of one entity type that a given owner created, matched on OwnerId
		/// rather than UserId.
		/// </summary>
		public List<UserAccessRight> GetByOwner(long ownerId, EntityTypes entityType)
		{
			const string sql = @"SELECT
					   [UserId] as PrincipalId
					  ,[EntityId]
					  ,[EntityType]
					  ,[Type]
					  ,[Timestamp],[OwnerId]
				  FROM [dbo].[UserAccessRights] with(nolock) where [OwnerId] =@ownerId AND [EntityType] = @entityType";
			using var connection = GetConnection();
			return connection.Query<UserAccessRight>(sql, new { ownerId = ownerId, entityType = (int)entityType }).ToList();
		}

		public List<UserAccessRight> GetByUser(ICollection<long> userIds, EntityTypes entityType)
		{
			if (userIds == null)
				throw new ArgumentNullException(nameof(userIds));
			const string sql = @"SELECT
					   [UserId] as PrincipalId
					  ,[EntityId]
					  ,[EntityType]
					  ,[Type]
					  ,[Timestamp],[OwnerId]
				  FROM [dbo].[UserAccessRights] with(nolock) where [UserId]  IN @userIds AND [EntityType] = @entityType";
			using var connection = GetConnection();
			return connection.Query<UserAccessRight>(sql, new { userIds = userIds, entityType = (int)entityType })
				.ToList();
		}

		/// <summary>
		/// Filters to one user and a set of entity ids. The finally block disposes the connection
		/// only after the awaited query has completed.
		/// </summary>
		public async Task<IEnumerable<UserAccessRight>> GetAsync(long userId, EntityTypes entityType, ICollection<long> entityIds, ISessionContext context = null)
		{
			var connection = GetConnection();
			try
			{ 
				const string sql = @"
				SELECT 
       			   [UserId] AS PrincipalId
				  ,[EntityId]
				  ,[EntityType]
				  ,[Type]
				  ,[Timestamp],[OwnerId]
				FROM [dbo].[UserAccessRights] WITH(nolock) 
				WHERE [UserId] = @userId AND [EntityType] = @entityType AND EntityId IN @entityIds
			";
				return await connection.QueryAsync<UserAccessRight>(sql, new { userId, entityType = (int)entityType, entityIds })
					.ConfigureAwait(false);
			}
			finally
			{
				connection?.Dispose();
			}
	    }

		/// <summary>
		/// Wraps the single id in a one-element list and defers to the collection overload.
		/// </summary>
		public IEnumerable<UserAccessRight> Get(EntityTypes entityType, long entityId)
		{
			return Get(entityType, new List<long>(1){entityId});
		}

		/// <summary>
		/// With no ids, this returns an empty segment without touching the database. Otherwise the
		/// ids are joined into the SQL text as a comma list, so {5, 9} gives "EntityId IN (5,9)",
		/// and only the entity type is passed as a parameter.
		/// </summary>
		public IEnumerable<UserAccessRight> Get(EntityTypes entityType, ICollection<long> entityIds)
		{
			if (!entityIds.FastAny())
				return ArraySegment<UserAccessRight>.Empty;

			var sql = @"
				SELECT 
       			   [UserId] AS PrincipalId
				  ,[EntityId]
				  ,[EntityType]
				  ,[Type]
				  ,[Timestamp],[OwnerId]
				FROM [dbo].[UserAccessRights] WITH(nolock) 
                WHERE [EntityType] = @entityType AND EntityId IN (" + string.Join(",", entityIds) + ")";

			using var connection = GetConnection();
			return connection.Query<UserAccessRight>(sql, new { entityType = (int)entityType});
		}

		/// <summary>
		/// Collects the ids of users who hold rights on any of the entities, either through a role
		/// or directly. UNION removes duplicates, so a user who appears both ways is listed once.
		/// </summary>
		public List<long> GetUserWhoHasAccessRights(EntityTypes type, ICollection<long> entityIds)
		{
			const string sql = @"SELECT DISTINCT ru.UserId
					  FROM [dbo].[RoleAccessRights] ra with(nolock)
					  JOIN [dbo].[RoleUserRelations] ru with(nolock) on ru.RoleId=ra.RoleId
					   where  ra.[EntityType]=@Type and ra.EntityId IN(SELECT ID FROM @ids)
					   UNION (SELECT UserId FROM [dbo].[UserAccessRights] ua with(nolock) where  ua.[EntityType]=@Type and ua.EntityId IN(SELECT ID FROM @ids))";

			// The ids go in as a table-valued parameter of type BigintIdsTable, with one Id column
			// per row, and the SQL refers to it twice as @ids.
			var tvp = entityIds.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

			using var connection = GetConnection();
			return connection.Query<long>(sql,
				new {Type = (int)type, ids = tvp})
				.ToList();
		}

		/// <summary>
		/// Counts direct grants only; access granted through a role is not included here.
		/// </summary>
		public List<long> GetUsersByEntity(EntityTypes entityType, long entityId)
		{
			const string sql = @"SELECT [UserId] FROM [dbo].[UserAccessRights] WHERE [EntityId] = @id AND [EntityType] = @type";
			using var connection = GetConnection();
			return connection.Query<long>(sql, new { id = entityId, type = entityType }).ToList();
		}

		/// <summary>
		/// Removes every user's rights to the listed entities and returns true if at least one row
		/// was deleted.
		/// </summary>
		public bool Delete(EntityTypes entityType, ICollection<long> entityIds)
		{
			using var connection = GetConnection();
			const string sql = @"DELETE FROM [dbo].[UserAccessRights] WHERE [EntityType] = @entityType AND [EntityId] IN @entityIds";
			return connection.Execute(sql, new { entityType = (int)entityType, entityIds }) > 0;
		}

		/// <summary>
		/// Revokes the given users' rights on one entity; false means none of them had a row.
		/// </summary>
		public bool Delete(EntityTypes entityType, long entityId, ICollection<long> userIds)
		{
			using var connection = GetConnection();
			const string sql = @"DELETE FROM [dbo].[UserAccessRights] WHERE [UserId] IN @userIds AND [EntityId] = @entityId AND [EntityType] = @entityType";
			return connection.Execute(sql, new { userIds = userIds, entityId = entityId, entityType = (int)entityType }) > 0;
		}
	}
}
