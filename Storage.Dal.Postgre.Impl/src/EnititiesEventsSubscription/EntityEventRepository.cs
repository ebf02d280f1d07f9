/*
 * Records entity change events in EntityEvents and links them to subscriptions through
 * SubscribtionsEntityEvents. AddEvent stores an event and LinkSubscriptions attaches it to
 * subscription ids. GetEventsForSubscription reads one subscription's linked events for a time
 * window and leaves out access-rights-lost events. GetPendingAccessLosses lists those events
 * separately, across all subscriptions. RemoveSubscriptionLinks and UnlinkEntityEvents delete only
 * links, so event rows stay in EntityEvents. Each method opens and disposes its own connection.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Consts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Dal;
using System.Data;

namespace Storage.Dal.Postgre.Impl.EnititiesEventsSubscription
{
    /// <summary>
    /// Репозиторий событий сущностей.
    /// </summary>
    public sealed class EntityEventRepository : RepositoryBase, IEntityEventRepository
    {
        private const string select = @"
            SELECT
                ""Id"",
                ""ActionId"",
                ""EntityId"",
                ""EntityType"",
                ""EventType"",
                ""CreatedAt""
            FROM public.""EntityEvents""";

        public EntityEventRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Inserts the event and writes its generated Id into the same model, which is returned.
        /// EntityType is cast to int; EventType is sent as it is.
        /// </summary>
        public EntityEventModel AddEvent(EntityEventModel entityEventModel)
        {
            ArgumentNullException.ThrowIfNull(entityEventModel);
            using var connection = GetConnection();
            var query = @"
            INSERT INTO public.""EntityEvents"" (
                ""ActionId"",
                ""EntityId"",
                ""EntityType"",
                ""EventType"",
                ""CreatedAt""
            ) VALUES (
                :ActionId,
                :EntityId,
                :EntityType,
                :EventType,
                :CreatedAt
            )
            RETURNING ""Id"";";

            entityEventModel.Id = connection.ExecuteScalar<long>(query,
                new
                {
                    entityEventModel.ActionId,
                    entityEventModel.EntityId,
                    EntityType = (int)entityEventModel.EntityType,
                    entityEventModel.EventType,
                    entityEventModel.CreatedAt
                });

            return entityEventModel;
        }

        public void LinkSubscriptions(long entityEventId, ICollection<long> subscriptionIds)
        {
            // A null or empty collection returns before any connection is opened.
            if (subscriptionIds == null || subscriptionIds.Count == 0)
            {
                return;
            }
            using var connection = GetConnection();
            // ON CONFLICT DO NOTHING: в пределах одного батча сохранения (оушена) один и тот же
            // SubscriptionId может встретиться для разных изменений одной сущности
            // (например, update и delete) - связь SubscriptionId+EntityEventId уже создана
            var query = @"
            INSERT INTO public.""SubscribtionsEntityEvents"" (
                ""EntityEventId"",
                ""SubscriptionId""
            ) VALUES (
                :entityEventId,
                :subscriptionId
            )
            ON CONFLICT (""EntityEventId"", ""SubscriptionId"") DO NOTHING;";

            // Passing a sequence of parameter objects makes Dapper run the INSERT once per
            // subscription id, so an existing link is skipped without stopping the rest.
            connection.Execute(query,
                subscriptionIds.Select(subscriptionId =>
                    new
                    {
                        entityEventId,
                        subscriptionId
                    }));
        }

        /// <summary>
        /// The window is open at from and closed at to, so back-to-back windows never share an
        /// event. With windows 10:00–11:00 and 11:00–12:00, an event created at 11:00 falls only in
        /// the first.
        /// </summary>
        public ICollection<EntityEventModel> GetEventsForSubscription(long subscriptionId, DateTime from, DateTime to)
        {
            using var connection = GetConnection();
            // Access-rights-lost events are excluded here; GetPendingAccessLosses returns them
            // instead.
            var query = @"
            SELECT
                ""Id"",
                ""ActionId"",
                ""EntityId"",
                ""EntityType"",
                ""EventType"",
                ""CreatedAt""
            FROM public.""EntityEvents""
            WHERE ""Id"" IN (
                SELECT ""EntityEventId""
                FROM public.""SubscribtionsEntityEvents""
                WHERE ""SubscriptionId"" = :subscriptionId
            )
            AND ""CreatedAt"" > :from
            AND ""CreatedAt"" <= :to
            AND ""EventType"" <> :accessRightsLost
            ORDER BY ""CreatedAt""";

            return connection.Query<EntityEventModel>(query,
                new
                {
                    subscriptionId,
                    from,
                    to,
                    accessRightsLost = DiskEntityEventsConsts.AccessRightsLost
                }).ToList();
        }

        /// <summary>
        /// Returns every link whose event is an access-rights-lost event, across all subscriptions.
        /// Ordering by SubscriptionId, then CreatedAt, then Id keeps each subscription's rows
        /// together in a fixed order even when times tie. The event Id is aliased as EventId to
        /// fill that model property.
        /// </summary>
        public ICollection<SubscriptionAccessLossModel> GetPendingAccessLosses()
        {
            using var connection = GetConnection();
            var query = @"
            SELECT
                l.""SubscriptionId"",
                e.""Id"" AS ""EventId"",
                e.""EntityId"",
                e.""EntityType"",
                e.""CreatedAt""
            FROM public.""SubscribtionsEntityEvents"" l
            JOIN public.""EntityEvents"" e ON e.""Id"" = l.""EntityEventId""
            WHERE e.""EventType"" = :accessRightsLost
            ORDER BY l.""SubscriptionId"", e.""CreatedAt"", e.""Id""";
            return connection.Query<SubscriptionAccessLossModel>(query,
                new { accessRightsLost = DiskEntityEventsConsts.AccessRightsLost }).ToList();
        }

        public int RemoveSubscriptionLinks(long subscriptionId, ICollection<long> entityEventIds)
        {
            // Null or empty ids return 0 without a query. Otherwise the ids go as one array to
            // ANY, and the method returns the number of links deleted.
            if (entityEventIds == null || entityEventIds.Count == 0)
            {
                return 0;
            }
            using var connection = GetConnection();
            var query = @"
            DELETE FROM public.""SubscribtionsEntityEvents""
            WHERE ""SubscriptionId"" = :subscriptionId
              AND ""EntityEventId"" = ANY(:entityEventIds);";

            return connection.Execute(query, new { subscriptionId, entityEventIds = entityEventIds.ToArray() });
        }

        /// <summary>
        /// Deletes this subscription's links to every event of one entity, except events whose
        /// EventType equals exceptEventType. It joins EntityEvents through USING to filter on the
        /// entity and returns the number of links removed.
        /// </summary>
        public int UnlinkEntityEvents(long subscriptionId, long entityId, EntityTypes entityType, int exceptEventType)
        {
            using var connection = GetConnection();
            var query = @"
            DELETE FROM public.""SubscribtionsEntityEvents"" l
            USING public.""EntityEvents"" e
            WHERE l.""EntityEventId"" = e.""Id""
              AND l.""SubscriptionId"" = :subscriptionId
              AND e.""EntityId"" = :entityId
              AND e.""EntityType"" = :entityType
              AND e.""EventType"" <> :exceptEventType;";

            return connection.Execute(query,
                new { subscriptionId, entityId, entityType = (int)entityType, exceptEventType });
        }
    }
}
