using Dapper;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Impl.Core;

public sealed partial class EntityLifetimeRepository
{
	/// <summary>
	/// True when the entity has a lifetime row.
	/// </summary>
	public bool HasLifetime(int entityType, long entityId)
	{
		const string sql = @"SELECT TOP 1 1 FROM [dbo].[EntityLifetimes] with(nolock) WHERE [EntityType] = @entityType AND [EntityId] = @entityId";
		using var connection = GetConnection();
		return connection.ExecuteScalar<int?>(sql, new { entityType, entityId }).HasValue;
	}

	/// <summary>
	/// The lifetime row of the entity, or null.
	/// </summary>
	public EntityLifetime GetLifetime(int entityType, long entityId)
	{
		const string sql = @"SELECT TOP 1 [Id],[EntityType],[EntityId],[ExpirationDate],[Timestamp] FROM [dbo].[EntityLifetimes] with(nolock) WHERE [EntityType] = @entityType AND [EntityId] = @entityId";
		using var connection = GetConnection();
		return connection.QueryFirstOrDefault<EntityLifetime>(sql, new { entityType, entityId });
	}

	/// <summary>
	/// Up to <paramref name="limit"/> rows expired by <paramref name="dateTime"/> with an Id above
	/// <paramref name="lastId"/>, by Id (keyset paging: pass the last Id of the previous page).
	/// </summary>
	public List<EntityLifetime> GetExpired(DateTime dateTime, long lastId, int limit)
	{
		const string sql = @"SELECT TOP (@limit) [Id],[EntityType],[EntityId],[ExpirationDate],[Timestamp] FROM [dbo].[EntityLifetimes] with(nolock) WHERE [ExpirationDate] <= @dateTime AND [Id] > @lastId ORDER BY [Id]";
		using var connection = GetConnection();
		return connection.Query<EntityLifetime>(sql, new { dateTime, lastId, limit }).ToList();
	}

	/// <summary>
	/// Sets the expiration date of the entity, adding its row when there is none.
	/// </summary>
	public void UpsertLifetime(int entityType, long entityId, DateTime expirationDate)
	{
		const string sql = @"UPDATE [dbo].[EntityLifetimes] SET [ExpirationDate] = @expirationDate WHERE [EntityType] = @entityType AND [EntityId] = @entityId;
							IF @@ROWCOUNT = 0
								INSERT INTO [dbo].[EntityLifetimes] ([EntityType],[EntityId],[ExpirationDate]) VALUES (@entityType, @entityId, @expirationDate);";
		using var connection = GetConnection();
		connection.Execute(sql, new { entityType, entityId, expirationDate });
	}

	/// <summary>
	/// Deletes the lifetime row of the entity.
	/// </summary>
	public void DeleteLifetime(int entityType, long entityId)
	{
		const string sql = @"DELETE FROM [dbo].[EntityLifetimes] WHERE [EntityType] = @entityType AND [EntityId] = @entityId";
		using var connection = GetConnection();
		connection.Execute(sql, new { entityType, entityId });
	}

	/// <summary>
	/// Deletes the lifetime rows of the entities; nothing for no ids.
	/// </summary>
	public async Task DeleteLifetimeItemsAsync(int entityType, IEnumerable<long> entityIds)
	{
		var ids = (entityIds ?? Array.Empty<long>()).ToArray();
		if (ids.Length == 0)
			return;

		const string sql = @"DELETE FROM [dbo].[EntityLifetimes] WHERE [EntityType] = @entityType AND [EntityId] IN (SELECT [Id] FROM @entityIds)";
		using var connection = GetConnection();
		await connection.ExecuteAsync(sql, new { entityType, entityIds = ids.ToLongIds(x => x) }).ConfigureAwait(false);
	}
}
