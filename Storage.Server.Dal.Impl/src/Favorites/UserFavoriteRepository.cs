/*
 * Keeps a user's favorite entities, one row per entity id, entity type and user. Add inserts a
 * batch of ids and skips favorites that already exist. The Remove and RemoveAll overloads delete
 * by id list, type and user in different combinations, and the two Get methods list a user's
 * favorites with or without a type filter.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Favorites;

namespace Storage.Server.Dal.Impl.Favorites
{
	public sealed partial class UserFavoriteRepository : RepositoryBase, IUserFavoriteRepository
	{
		public UserFavoriteRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		public void Add(long[] ids, long userId, EntityTypes type)
		{
			const string query = @"INSERT INTO [dbo].[UserFavorites]
						   ([EntityId]	
						   ,[Type]
						   ,[UserId])
					 SELECT
						   id as [EntityId]
						   ,@Type
						   ,@UserId
					FROM @entityIds e
						   WHERE not Exists(SELECT TOP 1 1 FROM [dbo].[UserFavorites] uf with(nolock) WHERE uf.[EntityId]=e.Id AND uf.[Type]=@Type AND uf.[UserId]=@UserId);";
			using (var connection = GetConnection())
			{
				// The ids go in as a table-valued parameter of type [dbo].[BigintIdsTable], one Id
				// column per row, and the NOT EXISTS check skips any id the user already has as a
				// favorite of that type.
				connection.Execute(query, new
				{
					entityIds = ids.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]"),
						Type = type,
						UserId = userId
				}, commandType: System.Data.CommandType.Text);
			}
		}

		public void Remove(long[] ids, long userId, EntityTypes type)
		{
			// Returning early on an empty array keeps the statement from being sent with an empty
			// IN().
			if (!ids.FastAny())
				return;

			string inIds = string.Join(",", ids);
			string query = @"DELETE FROM [dbo].[UserFavorites] WHERE [EntityId] IN(" + inIds + ") AND [Type]=@Type AND [UserId]=@UserId;";
			using (var connection = GetConnection())
			{
				connection.Execute(query, new
				{
					Type = type,
						UserId = userId
				}, commandType: System.Data.CommandType.Text);
			}
		}

		/// <summary>
		/// With no user filter, this deletes the favorites of every user for those entity ids and
		/// that type.
		/// </summary>
		public void Remove(List<long> ids, EntityTypes type)
		{
			if (!ids.FastAny())
				return;

			string inIds = string.Join(",", ids);
			string query = @"DELETE FROM [dbo].[UserFavorites] WHERE [EntityId] IN(" + inIds + ") AND [Type]=@Type;";
			using (var connection = GetConnection())
			{
				connection.Execute(query, new
				{
					Type = type,
				}, commandType: System.Data.CommandType.Text);
			}
		}

		/// <summary>
		/// Clears every favorite of the user, whatever its type.
		/// </summary>
		public void RemoveAll(long userId)
		{
			const string query = @"DELETE FROM [dbo].[UserFavorites] WHERE [UserId]=@UserId;";
			using (var connection = GetConnection())
			{
				connection.Execute(query, new
				{
					UserId = userId
				}, commandType: System.Data.CommandType.Text);
			}
		}

		public void RemoveAll(long userId, EntityTypes type)
		{
			const string query = @"DELETE FROM [dbo].[UserFavorites] WHERE [UserId]=@UserId AND [Type]=@type;";
			using (var connection = GetConnection())
			{
				connection.Execute(query, new
				{
					UserId = userId,
						type
				}, commandType: System.Data.CommandType.Text);
			}
		}

		/// <summary>
		/// Returns an empty list when the user has no favorites of that type.
		/// </summary>
		public List<UserFavorite> Get(long userId, EntityTypes type)
		{
			const string query = @"SELECT [Id]
					  ,[EntityId]
					  ,[Type]
					  ,[UserId]
					  ,[Timestamp]
				  FROM [dbo].[UserFavorites] with(nolock) where [UserId]=@userId AND [Type]=@type";
			using (var connection = GetConnection())
			{
				return connection.Query<UserFavorite>(query, new
				{
					UserId = userId,
						type
				}, commandType: System.Data.CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Returns the user's favorites of all types.
		/// </summary>
		public List<UserFavorite> Get(long userId)
		{
			const string query = @"SELECT [Id]
					  ,[EntityId]
					  ,[Type]
					  ,[UserId]
					  ,[Timestamp]
				  FROM [dbo].[UserFavorites] with(nolock) where [UserId]=@userId";
			using (var connection = GetConnection())
			{
				return connection.Query<UserFavorite>(query, new
				{
					userId
				}, commandType: System.Data.CommandType.Text).ToList();
			}
		}
	}
}
