/*
 * Keeps which entities each subscription watches, as rows of SubscriptionId, EntityId and
 * EntityType in SubscribedEntities. Entities are added one at a time, and a repeated triple is
 * left as it is. Rows can be looked up by subscription, by page, by a list of entity ids or by
 * owner. The owner lookups and deletes join EnititiesEventsSubscriptions to reach OwnerId. Deletes
 * cover one subscription, one triple, one owner's subscriptions, or all subscriptions for the
 * given entities. Each method opens and disposes its own connection.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.EnititiesEventsSubscription
{
    /// <summary>
    /// Репозиторий подписанных сущностей.
    /// </summary>
    public sealed class SubscribedEntitiesRepository : RepositoryBase, ISubscribedEntitiesRepository
    {
        private const string select = @"
            SELECT
                ""SubscriptionId"",
                ""EntityId"",
                ""EntityType""
            FROM public.""SubscribedEntities""";

        public SubscribedEntitiesRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Adds the triple unless it already exists, in which case ON CONFLICT makes the call a
        /// no-op. Nothing is read back, so the given model is returned unchanged.
        /// </summary>
        public SubscribedEntityModel UpsertSubscribedEntity(SubscribedEntityModel subscriptionModel)
        {
            // A null model throws before any connection is opened.
            ArgumentNullException.ThrowIfNull(subscriptionModel);

            using var connection = GetConnection();

            var query = @"
            INSERT INTO public.""SubscribedEntities"" (
                ""SubscriptionId"",
                ""EntityId"",
                ""EntityType""
            ) VALUES (
                :SubscriptionId,
                :EntityId,
                :EntityType
            )
            ON CONFLICT (""SubscriptionId"", ""EntityId"", ""EntityType"") DO NOTHING;";

            connection.Execute(query, new
            {
                subscriptionModel.SubscriptionId,
                subscriptionModel.EntityId,
                EntityType = (int)subscriptionModel.EntityType
            });

            return subscriptionModel;
        }

        /// <summary>
        /// Rows are ordered by EntityId, then EntityType; the list is empty when the subscription
        /// watches nothing.
        /// </summary>
        public ICollection<SubscribedEntityModel> GetSubscribedEntitiesBySubscriptionId(long subscriptionId)
        {
            using var connection = GetConnection();
            var query = @"
            SELECT
                ""SubscriptionId"",
                ""EntityId"",
                ""EntityType""
            FROM public.""SubscribedEntities""
            WHERE ""SubscriptionId"" = :subscriptionId
            ORDER BY ""EntityId"", ""EntityType""";

            return connection.Query<SubscribedEntityModel>(query, new { subscriptionId }).ToList();
        }

        /// <summary>
        /// Pages through all rows ordered by the full key, which keeps page contents stable between
        /// calls. For example, count 10 with offset 20 returns rows 21 to 30.
        /// </summary>
        public ICollection<SubscribedEntityModel> GetSubscribedEntities(int count = 10, int offset = 0)
        {
            using var connection = GetConnection();
            var query = @"
            SELECT
                ""SubscriptionId"",
                ""EntityId"",
                ""EntityType""
            FROM public.""SubscribedEntities""
            ORDER BY ""SubscriptionId"", ""EntityId"", ""EntityType""
            OFFSET :offset LIMIT :count";

            return connection.Query<SubscribedEntityModel>(query, new { count, offset }).ToList();
        }

        /// <summary>
        /// Null or empty ids return an empty array without a query. Otherwise it returns every
        /// subscription watching any of the ids with the given type, in no set order.
        /// </summary>
        public ICollection<SubscribedEntityModel> GetSubscribedEntities(ICollection<long> entityIds, EntityTypes entityType)
        {
            if (entityIds == null || entityIds.Count == 0)
            {
                return Array.Empty<SubscribedEntityModel>();
            }
            using var connection = GetConnection();
            var query = @"
            SELECT
                ""SubscriptionId"",
                ""EntityId"",
                ""EntityType""
            FROM public.""SubscribedEntities""
            WHERE ""EntityId"" = ANY(:entityIds)
              AND ""EntityType"" = :entityType";

            return connection.Query<SubscribedEntityModel>(query,
                new { entityIds = entityIds.ToArray(), entityType = (int)entityType }).ToList();
        }

        /// <summary>
        /// Finds which subscriptions owned by any of ownerIds watch this one entity. Null or empty
        /// ownerIds yield an empty array without a query.
        /// </summary>
        public ICollection<SubscribedEntityModel> GetSubscribedEntitiesForOwners(
            long entityId,
            EntityTypes entityType,
            ICollection<long> ownerIds)
        {
            if (ownerIds == null || ownerIds.Count == 0)
            {
                return Array.Empty<SubscribedEntityModel>();
            }

            using var connection = GetConnection();
            var query = @"
            SELECT se.""SubscriptionId"", se.""EntityId"", se.""EntityType""
            FROM public.""SubscribedEntities"" se
            JOIN public.""EnititiesEventsSubscriptions"" s ON s.""Id"" = se.""SubscriptionId""
            WHERE se.""EntityId"" = :entityId
              AND se.""EntityType"" = :entityType
              AND s.""OwnerId"" = ANY(:ownerIds)";

            return connection.Query<SubscribedEntityModel>(query,
                new
                {
                    entityId,
                    entityType = (int)entityType,
                    ownerIds = ownerIds.ToArray()
                }).ToList();
        }

        /// <summary>
        /// The id is matched against SubscriptionId, so every entity of that subscription is
        /// removed. Returns true if at least one row was deleted.
        /// </summary>
        public bool DeleteSubscribedEntity(long id)
        {
            using var connection = GetConnection();
            var query = @"
            DELETE FROM public.""SubscribedEntities""
            WHERE ""SubscriptionId"" = :id;";

            return connection.Execute(query, new { id }) > 0;
        }

        /// <summary>
        /// Removes a single triple; returns false when it was not present.
        /// </summary>
        public bool DeleteSubscribedEntity(long subscriptionId, long entityId, EntityTypes entityType)
        {
            using var connection = GetConnection();
            var query = @"
            DELETE FROM public.""SubscribedEntities""
            WHERE ""SubscriptionId"" = :subscriptionId
              AND ""EntityId"" = :entityId
              AND ""EntityType"" = :entityType;";

            return connection.Execute(query, new { subscriptionId, entityId, entityType = (int)entityType }) > 0;
        }

        /// <summary>
        /// Removes the entity from each of the owner's subscriptions, joining
        /// EnititiesEventsSubscriptions through USING to filter on OwnerId. Returns the number of
        /// rows deleted.
        /// </summary>
        public int DeleteEntityFromOwnerSubscriptions(long ownerId, long entityId, EntityTypes entityType)
        {
            using var connection = GetConnection();
            var query = @"
            DELETE FROM public.""SubscribedEntities"" se
            USING public.""EnititiesEventsSubscriptions"" s
            WHERE se.""SubscriptionId"" = s.""Id""
              AND s.""OwnerId"" = :ownerId
              AND se.""EntityId"" = :entityId
              AND se.""EntityType"" = :entityType;";

            return connection.Execute(query, new { ownerId, entityId, entityType = (int)entityType });
        }

        /// <summary>
        /// Removes the entities from every subscription, whatever its owner. Null or empty ids
        /// return 0 without a query.
        /// </summary>
        public int DeleteEntitiesFromAllSubscriptions(ICollection<long> entityIds, EntityTypes entityType)
        {
            if (entityIds == null || entityIds.Count == 0)
            {
                return 0;
            }
            using var connection = GetConnection();
            var query = @"
            DELETE FROM public.""SubscribedEntities""
            WHERE ""EntityId"" = ANY(:entityIds)
              AND ""EntityType"" = :entityType;";

            return connection.Execute(query,
                new { entityIds = entityIds.ToArray(), entityType = (int)entityType });
        }
    }
}
