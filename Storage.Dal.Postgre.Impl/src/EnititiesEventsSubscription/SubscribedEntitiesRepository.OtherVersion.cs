/*
 * Maintains the SubscribedEntities link table, where each row ties one subscription to one entity
 * identified by the pair of EntityId and EntityType. Every method opens and disposes its own
 * connection, and EntityType is sent as an int. Links are added idempotently and read either by
 * subscription or page by page. They are deleted by subscription, by exact triple, or across all
 * subscriptions of one owner through a join to EnititiesEventsSubscriptions on its Id.
 */
using Dapper;

using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Dal;

using System.Data;

namespace Storage.Dal.Postgre.Impl.EnititiesEventsSubscription;

public sealed class SubscribedEntitiesRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), ISubscribedEntitiesRepository
{

    private const string select = """
            SELECT
                "SubscriptionId",
                "EntityId",
                "EntityType"
            FROM public."SubscribedEntities"
            """;

    /// <summary>
    /// Inserts the link unless the same triple already exists. A duplicate is skipped without
    /// error, and the input model is returned either way, so the caller cannot tell whether a row
    /// was added.
    /// </summary>
    public SubscribedEntityModel UpsertSubscribedEntity(SubscribedEntityModel subscriptionModel)
    {
        ArgumentNullException.ThrowIfNull(subscriptionModel);

        using IDbConnection connection = GetConnection();

        // In PostgreSQL, ON CONFLICT over these three columns requires a unique constraint or
        // index on exactly them; without one the statement fails.
        string query = """
            INSERT INTO public."SubscribedEntities" (
                "SubscriptionId",
                "EntityId",
                "EntityType"
            ) VALUES (
                :SubscriptionId,
                :EntityId,
                :EntityType
            )
            ON CONFLICT ("SubscriptionId", "EntityId", "EntityType") DO NOTHING;
            """;

        connection.Execute(query, new
        {
            subscriptionModel.SubscriptionId,
            subscriptionModel.EntityId,
            EntityType = (int)subscriptionModel.EntityType,
        });

        return subscriptionModel;
    }

    public ICollection<SubscribedEntityModel> GetSubscribedEntitiesBySubscriptionId(long subscriptionId)
    {
        using IDbConnection connection = GetConnection();

        string query = $"""
            {select}
            WHERE "SubscriptionId" = :subscriptionId
            ORDER BY "EntityId", "EntityType"
            """;

        return [.. connection.Query<SubscribedEntityModel>(query, new
        {
            subscriptionId,
        })];
    }

    /// <summary>
    /// Pages through all links ordered by the full key, which keeps pages from overlapping. For
    /// example, count 10 and offset 20 return rows 21 to 30, and an offset past the end returns an
    /// empty collection.
    /// </summary>
    public ICollection<SubscribedEntityModel> GetSubscribedEntities(int count = 10, int offset = 0)
    {
        using IDbConnection connection = GetConnection();

        string query = $"""
            {select}
            ORDER BY "SubscriptionId", "EntityId", "EntityType"
            OFFSET :offset LIMIT :count
            """;

        return [.. connection.Query<SubscribedEntityModel>(query, new
        {
            count,
            offset,
        })];
    }

    /// <summary>
    /// The id is matched against SubscriptionId, so this removes every link of that subscription.
    /// Returns true when at least one row was deleted.
    /// </summary>
    public bool DeleteSubscribedEntity(long id)
    {
        using IDbConnection connection = GetConnection();

        string query = $"""
            DELETE FROM public."SubscribedEntities"
            WHERE "SubscriptionId" = :id;
            """;

        return connection.Execute(query, new
        {
            id,
        }) > 0;
    }

    /// <summary>
    /// Removes one exact link and returns false when no such link existed.
    /// </summary>
    public bool DeleteSubscribedEntity(long subscriptionId, long entityId, Server.Contracts.EntityTypes entityType)
    {
        using IDbConnection connection = GetConnection();

        string query = $"""
            DELETE FROM public."SubscribedEntities"
            WHERE "SubscriptionId" = :subscriptionId
              AND "EntityId" = :entityId
              AND "EntityType" = :entityType;
            """;

        return connection.Execute(query, new
        {
            subscriptionId,
            entityId,
            entityType = (int)entityType,
        }) > 0;
    }

    /// <summary>
    /// Removes the entity from every subscription whose OwnerId matches, using PostgreSQL DELETE
    /// ... USING to join on the subscription Id. Returns the number of links deleted, which is 0
    /// when none matched.
    /// </summary>
    public int DeleteEntityFromOwnerSubscriptions(long ownerId, long entityId, Server.Contracts.EntityTypes entityType)
    {
        using IDbConnection connection = GetConnection();

        string query = """
            DELETE FROM public."SubscribedEntities" se
            USING public."EnititiesEventsSubscriptions" s
            WHERE se."SubscriptionId" = s."Id"
              AND s."OwnerId" = :ownerId
              AND se."EntityId" = :entityId
              AND se."EntityType" = :entityType;
            """;

        return connection.Execute(query, new
        {
            ownerId,
            entityId,
            entityType = (int)entityType,
        });
    }
}
