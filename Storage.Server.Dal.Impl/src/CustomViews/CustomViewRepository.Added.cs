using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Views;

namespace Storage.Server.Dal.Impl.CustomViews;

public sealed partial class CustomViewRepository
{
    /// <summary>
    /// Views with the order the user gave them, else their own order; needs @UserId.
    /// </summary>
    private const string Select = @"SELECT cw.[Id], cw.[Name], cw.[IconId], cw.[OwnerId], cw.[IsDefault], cw.[IsPrivate],
                                           COALESCE(cvo.[Order], cw.[Order]) AS [Order],
                                           cw.[EntityId], cw.[EntityType], cw.[Type], cw.[Value] AS [Json]
                                    FROM [dbo].[CustomViews] cw with(nolock)
                                    LEFT JOIN [dbo].[CustomViewOrders] cvo with(nolock) ON cw.[Id] = cvo.[CustomViewId] AND cvo.[UserId] = @UserId";

    /// <summary>
    /// Id 0 adds the view and the owner's order row for it (moving the owner's views at or after that
    /// order of the same entity one down); any other Id updates value, name, icon and privacy. The returned
    /// item carries no Json.
    /// </summary>
    public CustomView Save(CustomView item)
    {
        ArgumentNullException.ThrowIfNull(item);

        item.Timestamp = DateTime.Now;
        var key = $"{item.EntityId}_{item.EntityType}_{item.OwnerId}_{item.Name}_{item.Type}_{item.Timestamp}";
        var param = new
        {
            Value = item.Json,
            item.Id,
            item.EntityId,
            EntityType = (int)item.EntityType,
            item.OwnerId,
            item.Type,
            item.Name,
            item.IconId,
            item.Order,
            item.IsPrivate,
            item.IsDefault,
            Hash = StringHelper.GetSha1Hash(key)
        };

        using var connection = GetConnection();
        if (item.Id == 0)
        {
            const string insert = @"UPDATE cvo SET cvo.[Order] = cvo.[Order] + 1
                                    FROM [dbo].[CustomViewOrders] cvo
                                    INNER JOIN [dbo].[CustomViews] cv ON cvo.[CustomViewId] = cv.[Id]
                                    WHERE cvo.[Order] >= @Order AND cvo.[UserId] = @OwnerId AND cv.[EntityId] = @EntityId AND cv.[EntityType] = @EntityType;
                                    INSERT INTO [dbo].[CustomViews] ([Hash],[Type],[EntityId],[EntityType],[OwnerId],[Value],[Name],[IconId],[Order],[IsDefault],[IsPrivate])
                                    OUTPUT INSERTED.[Id]
                                    VALUES (@Hash,@Type,@EntityId,@EntityType,@OwnerId,@Value,@Name,@IconId,@Order,@IsDefault,@IsPrivate);";

            var id = connection.ExecuteScalar<long>(insert, param);
            item.Id = id;

            if (id > 0)
            {
                connection.Execute(@"INSERT INTO [dbo].[CustomViewOrders] ([CustomViewId],[UserId],[Order],[EntityId],[EntityType]) VALUES (@InsertedId,@OwnerId,@Order,@EntityId,@EntityType)",
                    new { InsertedId = id, param.OwnerId, param.Order, param.EntityId, param.EntityType });
            }
        }
        else
        {
            connection.Execute(@"UPDATE [dbo].[CustomViews] SET [Value]=@Value, [Name]=@Name, [IconId]=@IconId, [Hash]=@Hash, [IsPrivate]=@IsPrivate WHERE [Id]=@Id", param);
        }

        item.Json = null;
        return item;
    }

    /// <summary>
    /// Replaces the stored value of the view.
    /// </summary>
    public void UpdateValue(long id, string json)
    {
        using var connection = GetConnection();
        connection.Execute("UPDATE [dbo].[CustomViews] SET [Value] = @Value WHERE [Id] = @Id", new { Value = json, Id = id });
    }

    /// <summary>
    /// Puts the view at <paramref name="order"/> for the user, moving the user's other views of the
    /// same entity from that place on one down.
    /// </summary>
    public void ChangeOrder(long id, long order, long userId)
    {
        const string sql = @"UPDATE cvo SET cvo.[Order] = cvo.[Order] + 1
                             FROM [dbo].[CustomViewOrders] cvo
                             INNER JOIN [dbo].[CustomViews] tv ON tv.[Id] = @Id
                             WHERE cvo.[UserId] = @UserId AND cvo.[EntityId] = tv.[EntityId] AND cvo.[EntityType] = tv.[EntityType]
                               AND cvo.[Order] >= @Order AND cvo.[CustomViewId] <> @Id;
                             MERGE [dbo].[CustomViewOrders] AS target
                             USING (SELECT cv.[Id], cv.[EntityId], cv.[EntityType] FROM [dbo].[CustomViews] cv WHERE cv.[Id] = @Id) AS source
                             ON target.[CustomViewId] = source.[Id] AND target.[UserId] = @UserId
                             WHEN MATCHED THEN UPDATE SET [Order] = @Order
                             WHEN NOT MATCHED THEN INSERT ([CustomViewId],[UserId],[Order],[EntityId],[EntityType]) VALUES (source.[Id], @UserId, @Order, source.[EntityId], source.[EntityType]);";

        using var connection = GetConnection();
        connection.Execute(sql, new { Id = id, Order = order, UserId = userId });
    }

    /// <summary>
    /// The view with the user's order, or null.
    /// </summary>
    public CustomView Get(long id, long userId)
    {
        using var connection = GetConnection();
        return connection.Query<CustomView>(Select + " WHERE cw.[Id] = @Id", new { Id = id, UserId = userId }).FirstOrDefault();
    }

    /// <summary>
    /// The owner's views, of the entity type, entities and view type when given.
    /// </summary>
    public List<CustomView> GetByOwner(long userId, EntityTypes? entityType = null, List<long> entityIds = null, string type = null)
    {
        var conditions = new List<string> { "cw.[OwnerId] = @UserId" };
        var param = new DynamicParameters();
        param.Add("@UserId", userId);
        if (entityType.HasValue)
        {
            conditions.Add("cw.[EntityType] = @EntityType");
            param.Add("@EntityType", (int)entityType.Value);
        }

        if (entityIds.FastAny())
        {
            conditions.Add("cw.[EntityId] IN (SELECT [Id] FROM @EntityIds)");
            param.Add("@EntityIds", entityIds.ToLongIds(x => x));
        }

        if (!string.IsNullOrEmpty(type))
        {
            conditions.Add("cw.[Type] = @Type");
            param.Add("@Type", type);
        }

        using var connection = GetConnection();
        return connection.Query<CustomView>($"{Select} {SqlHelper.GetWhere(conditions)}", param).ToList();
    }

    /// <summary>
    /// Short views of the entities that the user may see (public ones and his private ones).
    /// </summary>
    public List<ShortCustomView> GetShortItems(List<long> entityIds, EntityTypes entityType, long userId)
    {
        return Get<ShortCustomView>(entityIds, entityType, userId);
    }

    /// <summary>
    /// Views of the entities that the user may see (public ones and his private ones).
    /// </summary>
    public List<CustomView> GetByEntityIds(List<long> entityIds, EntityTypes entityType, long userId)
    {
        return Get<CustomView>(entityIds, entityType, userId);
    }

    /// <summary>
    /// The default views of the entity type (owner -1), of the view types when given.
    /// </summary>
    public List<CustomView> GetDefaultItems(EntityTypes entityType, string[] types = null)
    {
        var conditions = new List<string> { "cw.[EntityType] = @EntityType", "cw.[OwnerId] = @UserId" };
        if (types.FastAny())
        {
            conditions.Add("cw.[Type] IN (SELECT [Id] FROM @Types)");
        }

        var param = new
        {
            EntityType = (int)entityType,
            UserId = -1,
            Types = (types ?? Array.Empty<string>()).Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]")
        };

        using var connection = GetConnection();
        return connection.Query<CustomView>($"{Select} {SqlHelper.GetWhere(conditions)}", param).ToList();
    }

    /// <summary>
    /// Deletes the view and its order rows.
    /// </summary>
    public void Remove(long id)
    {
        using var connection = GetConnection();
        connection.Execute(@"DELETE FROM [dbo].[CustomViews] WHERE [Id] = @Id;
                             DELETE FROM [dbo].[CustomViewOrders] WHERE [CustomViewId] = @Id;", new { Id = id });
    }

    /// <summary>
    /// Deletes every view of the entity and their order rows.
    /// </summary>
    public void RemoveByEntity(long entityId, EntityTypes type)
    {
        using var connection = GetConnection();
        connection.Execute(@"DELETE FROM [dbo].[CustomViews] WHERE [EntityId] = @EntityId AND [EntityType] = @EntityType;
                             DELETE FROM [dbo].[CustomViewOrders] WHERE [EntityId] = @EntityId AND [EntityType] = @EntityType;",
            new { EntityId = entityId, EntityType = (int)type });
    }

    private List<T> Get<T>(List<long> entityIds, EntityTypes entityType, long userId) where T : class
    {
        var conditions = new List<string>
        {
            "cw.[EntityType] = @EntityType",
            "(cw.[IsPrivate] = 1 AND cw.[OwnerId] = @UserId OR cw.[IsPrivate] = 0)"
        };
        var param = new DynamicParameters();
        param.Add("@UserId", userId);
        param.Add("@EntityType", (int)entityType);
        if (entityIds.FastAny())
        {
            conditions.Add("cw.[EntityId] IN (SELECT [Id] FROM @EntityIds)");
            param.Add("@EntityIds", entityIds.ToLongIds(x => x));
        }

        using var connection = GetConnection();
        return connection.Query<T>($"{Select} {SqlHelper.GetWhere(conditions)}", param).ToList();
    }
}
