using System.Data;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.UserHiddenEntity;

namespace Storage.Server.Dal.Impl.UserHiddenEntities;

/// <summary>
/// Entities a user has hidden from his lists, on the storage server connection.
/// </summary>
public sealed partial class UserHiddenEntitiesRepository : RepositoryBase
{
	private const string Select = "SELECT [Id], [UserId], [EntityId], [EntityType] FROM [dbo].[UserHiddenEntities] with(nolock)";

	public UserHiddenEntitiesRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// Hides the entity for the user; returns the new row Id.
	/// </summary>
	public long Save(UserHiddenEntitiy item)
	{
		ArgumentNullException.ThrowIfNull(item);

		const string query = "INSERT INTO [dbo].[UserHiddenEntities] ([UserId], [EntityType], [EntityId]) OUTPUT INSERTED.[Id] VALUES (@UserId, @EntityType, @EntityId)";

		using IDbConnection db = GetConnection();
		return db.ExecuteScalar<long>(query, new { item.UserId, EntityType = (int)item.EntityType, item.EntityId }, commandType: CommandType.Text);
	}

	/// <summary>
	/// The row with this Id, or null.
	/// </summary>
	public UserHiddenEntitiy Get(long id)
	{
		using IDbConnection db = GetConnection();
		return db.Query<UserHiddenEntitiy>(Select + " WHERE [Id] = @id", new { id }, commandType: CommandType.Text).FirstOrDefault();
	}

	/// <summary>
	/// Rows hiding the entity for the user.
	/// </summary>
	public List<UserHiddenEntitiy> GetByEntity(EntityTypes type, long entityId, long userId)
	{
		using IDbConnection db = GetConnection();
		return db.Query<UserHiddenEntitiy>(Select + " WHERE [UserId] = @userId AND [EntityType] = @entityType AND [EntityId] = @entityId",
			new { userId, entityType = (int)type, entityId }, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// Which of the given entities of the type the user has hidden.
	/// </summary>
	public List<long> GetIdsByEntityIds(List<long> entityIds, EntityTypes type, long userId)
	{
		ArgumentNullException.ThrowIfNull(entityIds);

		const string query = "SELECT [EntityId] FROM [dbo].[UserHiddenEntities] with(nolock) WHERE [UserId] = @userId AND [EntityType] = @entityType AND [EntityId] IN (SELECT [Id] FROM @entityIds)";

		using IDbConnection db = GetConnection();
		return db.Query<long>(query, new { userId, entityType = (int)type, entityIds = entityIds.ToLongIds(x => x) }, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// Deletes the row with this Id.
	/// </summary>
	public void Remove(long id)
	{
		using IDbConnection db = GetConnection();
		db.Execute("DELETE FROM [dbo].[UserHiddenEntities] WHERE [Id] = @id", new { id }, commandType: CommandType.Text);
	}

	/// <summary>
	/// Shows the entity to the user again.
	/// </summary>
	public void Remove(EntityTypes type, long entityId, long userId)
	{
		using IDbConnection db = GetConnection();
		db.Execute("DELETE FROM [dbo].[UserHiddenEntities] WHERE [UserId] = @userId AND [EntityType] = @entityType AND [EntityId] = @entityId",
			new { userId, entityType = (int)type, entityId }, commandType: CommandType.Text);
	}
}
