/*
 * Stores each user's reactions to entities in UserReactions and keeps UserReactionMetrics in step
 * with them, where each row holds a per-entity count for one reaction type. Add writes one row per
 * entity for the user and then calls UpdateMetrics. UpdateMetrics rebuilds each entity's counts
 * from CalcMetrics, which is a grouped count over UserReactions. GetMetrics reads the stored
 * counts, while CalcMetrics counts the live rows. Each method opens its own connection from
 * RepositoryBase for its statements.
 */
namespace Storage.Server.Dal.Impl.Reactions;
using Common;
using Common.Extensions;
using Contracts;
using Contracts.Helpers;
using Dapper;
using System.Data;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Reactions;

public sealed class UserReactionRepository : RepositoryBase, IUserReactionRepository
{
    public UserReactionRepository()
        : base(ConstsRepositories.StorageServerConnection)
    {
    }
    /// <summary>
    /// Upserts the user's reaction on every id. The insert adds a row only when none exists for
    /// that entity, entity type and user, and the update that follows then sets Type. So this path
    /// keeps at most one reaction per user and entity, and a later call with another type replaces
    /// the first. A null array returns at once without touching the metrics.
    /// </summary>
    public void Add(long[] ids, long userId, EntityTypes entityType, int type)
    {
        if (ids == null)
            return;
        var q = @"INSERT INTO [dbo].[UserReactions]
						   ([EntityId],[EntityType],[Hash]
						   ,[Type]
						   ,[UserId])
					 SELECT
						  @EntityId
							,@EntityType
						   , @Hash
						   ,@Type
						   ,@UserId
					WHERE not Exists(SELECT TOP 1 1 FROM [dbo].[UserReactions] uf with(nolock) WHERE uf.[EntityId]=@EntityId AND uf.[EntityType]=@EntityType AND uf.[UserId]=@UserId);
UPDATE [dbo].[UserReactions] SET [Type]=@Type WHERE [EntityId]=@EntityId AND [EntityType]=@EntityType AND [UserId]=@UserId";
        using (var connection = GetConnection())
        {
            foreach (var id in ids)
            {
                // The hash key joins the id, the enum name and the user id with underscores; for
                // example, id 5 and user 9 give the MD5 of "5_<type name>_9".
                var hash = StringHelper.GetMd5($"{id}_{entityType}_{userId}");
                connection.Execute(q, new { EntityId = id, EntityType = entityType, UserId = userId, Type = type, Hash = hash });
            }
        }
        // Runs only after every row is written, so the recalculated counts include the reactions
        // just added.
        UpdateMetrics(ids, entityType, type);
    }
    /// <summary>
    /// Recounts one entity at a time: it zeroes every stored type count for the entity, then writes
    /// the live count for each type that CalcMetrics returns. A type with no reactions left keeps a
    /// row with Count 0 rather than being deleted.
    /// </summary>
    public void UpdateMetrics(long[] ids, EntityTypes entityType, int type)
    {
        ArgumentNullException.ThrowIfNull(ids, nameof(ids));
        foreach (var id in ids)
        {
            List<long> ids2 = new List<long>();
            ids2.Add(id);
            // CalcMetrics takes a list, so each id is wrapped in a one-item list to get the
            // grouped counts for that entity alone.
            var cnt = CalcMetrics(ids2, entityType);
            // The reset has to run before the writes below, because CalcMetrics returns no group
            // for a type whose reactions are all gone, and that type would otherwise keep its old
            // count.
            using (var reset = GetConnection())
                reset.Execute(@"UPDATE [dbo].[UserReactionMetrics] SET [Count]=0 WHERE [EntityId]=@EntityId AND [EntityType]=@EntityType", new { EntityId = id, EntityType = entityType });
            foreach (var c in cnt)
            {
                // Every group writes its own recalculated count for its own type.
                var x = c.Count;
                var q = @"INSERT INTO [dbo].[UserReactionMetrics]
						   ([EntityId],[EntityType]
						   ,[Type]
						   ,[Count])
					 SELECT
						   @EntityId,
							@EntityType,
						   @Type,
						   1 
						   WHERE not Exists(SELECT TOP 1 1 FROM [dbo].[UserReactionMetrics] uf with(nolock) WHERE uf.[EntityId]=@EntityId AND uf.[EntityType]=@EntityType AND uf.[Type]=@Type);
			";
                // The insert seeds a missing row with Count 1; the update then overwrites the
                // stored value with the recalculated one.
                if (x >= 1)
                {
                    q += @"UPDATE [dbo].[UserReactionMetrics] SET [Count]=@count WHERE [EntityId]=@EntityId AND  [EntityType]=@EntityType AND [Type]=@Type";
                }
                using var connection = GetConnection();
                // The Count value fills the @count parameter of the update; for example, a group
                // of 3 reactions of one type inserts or finds that row and then sets its Count to
                // 3.
                connection.Execute(q, new { EntityId = id, EntityType = entityType, Type = c.Type, Count = x });
            }
        }
    }
    /// <summary>
    /// Deletes only this user's reactions on the listed entities; the long ids are written straight
    /// into the IN list. The metrics rows stay as they are until UpdateMetrics runs for those ids.
    /// </summary>
    public void Remove(long[] ids, long userId, EntityTypes entityType)
    {
        if (!ids.FastAny())
            return;
        var idsx = string.Join(",", ids);
        var q = "DELETE FROM  [dbo].[UserReactions] WHERE [EntityId] IN(" + idsx + ") AND [EntityType]=@EntityType AND [UserId]=@UserId;";
        using var connection = GetConnection();
        connection.Execute(q, new { EntityType = entityType, UserId = userId });
    }
    /// <summary>
    /// Deletes the reactions of every user on the listed entities of this type, without recounting
    /// the metrics.
    /// </summary>
    public void Remove(List<long> ids, EntityTypes entityType)
    {
        if (!ids.FastAny())
            return;
        var idsx = string.Join(",", ids);
        var q = "DELETE FROM  [dbo].[UserReactions] WHERE [EntityId] IN(" + idsx + ") AND [EntityType]=@EntityType;";
        using var connection = GetConnection();
        connection.Execute(q, new { EntityType = entityType });
    }
    /// <summary>
    /// Deletes all of the user's reactions across every entity type; no metrics are recomputed.
    /// </summary>
    public void RemoveAll(long userId)
    {
        var q = @"DELETE FROM  [dbo].[UserReactions] WHERE [UserId]=@UserId;";
        using var connection = GetConnection();
        connection.Execute(q, new { UserId = userId });
    }
    public void RemoveAll(long userId, EntityTypes entityType)
    {
        var q = @"DELETE FROM  [dbo].[UserReactions] WHERE [UserId]=@UserId AND [EntityType]=@EntityType;";
        using var connection = GetConnection();
        connection.Execute(q, new { UserId = userId, EntityType = entityType });
    }
    /// <summary>
    /// Always filters by user and entity type, and adds the entity id condition only when one is
    /// given; entityId is still passed as a parameter, where it goes unused when no clause refers
    /// to it.
    /// </summary>
    public List<UserReaction> Get(long userId, EntityTypes entityType, long? entityId)
    {
        var wheres = new List<string>();
        wheres.Add("[UserId]=@userId AND [EntityType]=@entityType");
        if (entityId.HasValue)
            wheres.Add("[EntityId] =@entityId");
        var q = "SELECT [Id] " +
                ",[EntityId] " +
                ",[EntityType]" +
                ",[Type]" +
                ",[UserId]" +
                ",[Hash]" +
                ",[Timestamp] " +
                "  FROM  [dbo].[UserReactions] " +
                SqlHelper.GetWhere(wheres, " AND ") + " ";
        using var connection = GetConnection();
        return connection.Query<UserReaction>(q, new { userId, entityType, entityId }, commandType: CommandType.Text).ToList();
    }
    public List<UserReaction> Get(long userId)
    {
        var q = @"SELECT [Id] 
,[EntityId] 
,[EntityType]
,[Type]
,[UserId]
,[Hash]
,[Timestamp] FROM   [dbo].[UserReactions] where [UserId]=@userId";
        using var connection = GetConnection();
        return connection.Query<UserReaction>(q, new { userId }, commandType: CommandType.Text).ToList();
    }


    /// <summary>
    /// Returns the stored counts, which reflect UserReactions only as of the last UpdateMetrics for
    /// each entity; the enum is cast to int for the parameter.
    /// </summary>
    public List<UserReactionCounter> GetMetrics(List<long> entityIds, EntityTypes entityType)
    {
        var q = @" SELECT [EntityId] ,[EntityType],[Type], [Count] FROM [dbo].[UserReactionMetrics]  where [EntityId] IN(" + string.Join(",", entityIds) + ") AND [EntityType]=@entityType;";
        using var connection = GetConnection();
        return connection.Query<UserReactionCounter>(q, new { entityType = (int)entityType }, commandType: CommandType.Text).ToList();
    }
    /// <summary>
    /// Counts live reactions grouped by entity and type, so every returned row has a Count of at
    /// least 1, and types with no reactions do not appear.
    /// </summary>
    public List<UserReactionCounter> CalcMetrics(List<long> entityIds, EntityTypes entityType)
    {
        var q = @" SELECT [EntityId] ,[EntityType],[Type], Count(*) AS Count FROM [dbo].[UserReactions] where [EntityId] IN(" + string.Join(",", entityIds) + ") AND [EntityType]=@entityType GROUP BY [EntityId] ,[EntityType],[Type]";
        using var connection = GetConnection();
        return connection.Query<UserReactionCounter>(q, new { entityType = (int)entityType }, commandType: CommandType.Text).ToList();
    }

}
