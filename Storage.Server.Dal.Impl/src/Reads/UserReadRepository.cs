/*
 * Records which entities a user has read in UserReads, keeping one row per entity, type and user,
 * with a timestamp that is refreshed on each repeat read. Add upserts that row. The Remove
 * overloads delete it for one user or for all users of an entity. The Get overloads list a user's
 * reads, with or without a type filter.
 */
namespace Storage.Server.Dal.Impl.Reads;
using Common;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Reads;

public sealed class UserReadRepository : RepositoryBase, IUserReadRepository
{
    public UserReadRepository()
        : base(ConstsRepositories.StorageServerConnection)
    {

    }

    /// <summary>
    /// Updates first, so a repeat read only moves Timestamp to the current UTC time. The insert
    /// runs only when that update touched no row, and its NOT EXISTS guard skips it if a matching
    /// row appeared in between.
    /// </summary>
    public void Add(long id, long userId, EntityTypes type)
    {
        var q = @"
				UPDATE [dbo].[UserReads] SET [Timestamp]=Getutcdate() WHERE [EntityId]=@EntityId AND [Type]=@Type AND [UserId]=@UserId;
				IF @@ROWCOUNT = 0 BEGIN 
					INSERT INTO [dbo].[UserReads]
						   ([EntityId]
						   ,[Type]
						   ,[UserId])
					 SELECT
						   @EntityId
						   ,@Type
						   ,@UserId
						   WHERE not Exists(SELECT TOP 1 1 FROM [dbo].[UserReads] uf with(nolock) WHERE uf.[EntityId]=@EntityId AND uf.[Type]=@Type AND uf.[UserId]=@UserId);
					END;
                    
                       ";
        using var connection = GetConnection();
        connection.Execute(q, new { EntityId = id, Type = type, UserId = userId });
    }
    public void Remove(long id, long userId, EntityTypes type)
    {
        var q = @"DELETE FROM [dbo].[UserReads] WHERE [EntityId]=@EntityId AND [Type]=@Type AND [UserId]=@UserId;";
        using var connection = GetConnection();
        connection.Execute(q, new { EntityId = id, Type = type, UserId = userId });
    }

    /// <summary>
    /// Removes the read marks of every user for one entity and type.
    /// </summary>
    public void Remove(long id, EntityTypes type)
    {
        var q = @"DELETE FROM [dbo].[UserReads] WHERE [EntityId]=@EntityId AND [Type]=@Type;";
        using var connection = GetConnection();
        connection.Execute(q, new { EntityId = id, Type = type });
    }

    /// <summary>
    /// Reads with nolock, so rows that another session has not yet committed can appear in the
    /// result.
    /// </summary>
    public List<UserRead> Get(long userId, EntityTypes type)
    {
        var q = @"SELECT [Id]
					  ,[EntityId]
					  ,[Type]
					  ,[UserId]
					  ,[Timestamp]
				  FROM [dbo].[UserReads] with(nolock) where [UserId]=@userId AND [Type]=@type";
        using var connection = GetConnection();
        return connection.Query<UserRead>(q, new { userId, type }).ToList();
    }
    public List<UserRead> Get(long userId)
    {
        var q = @"SELECT [Id]
					  ,[EntityId]
					  ,[Type]
					  ,[UserId]
					  ,[Timestamp]
				  FROM [dbo].[UserReads] with(nolock) where [UserId]=@userId";
        using var connection = GetConnection();
        return connection.Query<UserRead>(q, new { userId }).ToList();
    }
}
