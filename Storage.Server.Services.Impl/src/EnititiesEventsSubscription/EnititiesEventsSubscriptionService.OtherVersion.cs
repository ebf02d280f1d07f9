/*
 * Serves a user's entity-event subscriptions as DTOs, backed by two repositories: one holds the
 * subscription rows and the other holds the entities each subscription covers. Reads fetch a
 * subscription model, then its entities by subscription id, and merge the two in MapToDto. Writes
 * go the other way: MapToModel takes the subscription row out of the DTO, that row is saved first
 * so its id is known, and SyncSubscribedEntities then reconciles the entity rows against that id.
 * A user with no subscriptions at all gets one disabled default per notification-period value the
 * first time the list is requested.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Contracts.EnititiesEventsSubscription.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription
{
    public sealed class EnititiesEventsSubscriptionService : IEnititiesEventsSubscriptionService
    {
        private readonly IEnititiesEventsSubscriptionRepository _subscriptionRepository;
        private readonly ISubscribedEntitiesRepository _subscribedEntitiesRepository;

        public EnititiesEventsSubscriptionService(
            IEnititiesEventsSubscriptionRepository subscriptionRepository,
            ISubscribedEntitiesRepository subscribedEntitiesRepository)
        {
            _subscriptionRepository = subscriptionRepository;
            _subscribedEntitiesRepository = subscribedEntitiesRepository;
        }

        public EnititiesEventsSubscriptionDto GetSubscriptionById(long id)
        {
            var subscription = _subscriptionRepository.GetSubscriptionById(id);
            if (subscription == null)
            {
                // A missing id becomes a NotFound ApiException with code 51001 rather than a null
                // result. UpsertSubscription reloads through this method, so a save that yields an
                // unknown id surfaces here.
                throw new ApiException(ApiStatusCode.NotFound, 51001, $"Subscription With Id \"{id}\" was not found");
            }

            var entities = _subscribedEntitiesRepository.GetSubscribedEntitiesBySubscriptionId(id);
            return MapToDto(subscription, entities);
        }

        public ICollection<EnititiesEventsSubscriptionDto> GetUserSubscriptions(long userId)
        {
            var models = _subscriptionRepository.GetSubscriptionsByOwnerId(userId);
            // Defaults are created only when the owner has no subscriptions at all, one per value
            // of the period enum, each saved through the repository. The returned saved model is
            // kept so its Id can load entities below. A user who has some period types but not
            // others gets no fill-in.
            if (models.Count == 0)
            {
                models = Enum.GetValues<EntitiesEventsSubsctiptionNotificationPeriods>()
                             .Select(type =>
                                 _subscriptionRepository.UpsertSubscription(
                                     CreateDefaultSubscription(userId, type)))
                             .ToList();
            }

            // Sorting by subscription type keeps the order stable across calls. Each item costs
            // one extra entity query.
            return models
                .OrderBy(model => model.EnititiesEventsSubscriptionType)
                .Select(model => MapToDto(model, _subscribedEntitiesRepository.GetSubscribedEntitiesBySubscriptionId(model.Id)))
                .ToList();
        }
        

        public EnititiesEventsSubscriptionDto UpsertSubscription(EnititiesEventsSubscriptionDto subscription)
        {
            if (subscription == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, nameof(subscription));
            }

            // An Id of 0 marks a new subscription. If the owner already has one of the same type,
            // the incoming DTO is discarded and the stored subscription is returned unchanged, so
            // repeated creates for a type do not add duplicates or apply the new settings.
            if (subscription.Id == 0)
            {
                var existingSubscription = _subscriptionRepository
                    .GetSubscriptionsByOwnerId(subscription.OwnerId)
                    .FirstOrDefault(model => model.EnititiesEventsSubscriptionType == subscription.EnititiesEventsSubscriptionType);
                if (existingSubscription != null)
                {
                    return GetSubscriptionById(existingSubscription.Id);
                }
            }

            // The row must be saved before the entities are synced, because a new subscription's
            // id exists only in the returned model.
            var savedModel = _subscriptionRepository.UpsertSubscription(MapToModel(subscription));
            SyncSubscribedEntities(savedModel.Id, subscription.SubscribedEntities);
            // Reloading returns the stored state, including entity rows, rather than echoing the
            // caller's input.
            return GetSubscriptionById(savedModel.Id);
        }

        public void DeleteEntityFromAllUserSubscriptions(long userId, SubscribedEntityDto entity)
        {
            if (entity == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, nameof(entity));
            }

            // Removes the entity from every subscription that this owner has, not from a single
            // one.
            _subscribedEntitiesRepository.DeleteEntityFromOwnerSubscriptions(userId, entity.EntityId, entity.EntityType);
        }

        /// <summary>
        /// A null entity sequence maps to an empty list, so SubscribedEntities on the result is
        /// never null.
        /// </summary>
        private static EnititiesEventsSubscriptionDto MapToDto(EnititiesEventsSubscriptionModel model, IEnumerable<SubscribedEntityModel> entities)
        {
            return new EnititiesEventsSubscriptionDto
            {
                Id = model.Id,
                IsEnabled = model.IsEnabled,
                OwnerId = model.OwnerId,
                EventType = model.EventType,
                EnititiesEventsSubscriptionType = model.EnititiesEventsSubscriptionType,
                NotificationChannels = model.NotificationChannels,
                NotificationTime = model.NotificationTime,
                NotificationDays = model.NotificationDays,
                MonthlyNotificationPeriod = model.MonthlyNotificationPeriod,
                Status = model.Status,
                HandledAt = model.HandledAt,
                SubscribedEntities = (entities ?? Enumerable.Empty<SubscribedEntityModel>())
                    .Select(entity => new SubscribedEntityDto
                    {
                        EntityId = entity.EntityId,
                        EntityType = entity.EntityType
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Diffs the stored and desired entities as sets of (EntityId, EntityType) pairs. For
        /// example, stored {(1,A),(2,A)} and desired {(2,A),(3,B)} delete (1,A), upsert (3,B) and
        /// leave (2,A) untouched. Duplicates in the input collapse in the hash set, and a null
        /// desired list deletes every stored entity.
        /// </summary>
        private void SyncSubscribedEntities(long subscriptionId, IEnumerable<SubscribedEntityDto> desiredEntities)
        {
            var existingEntities = _subscribedEntitiesRepository
                .GetSubscribedEntitiesBySubscriptionId(subscriptionId)
                .Select(entity => (entity.EntityId, entity.EntityType))
                .ToHashSet();

            var desired = (desiredEntities ?? Enumerable.Empty<SubscribedEntityDto>())
                .Select(entity => (entity.EntityId, entity.EntityType))
                .ToHashSet();

            foreach (var (entityId, entityType) in existingEntities.Except(desired))
            {
                _subscribedEntitiesRepository.DeleteSubscribedEntity(subscriptionId, entityId, entityType);
            }

            foreach (var (entityId, entityType) in desired.Except(existingEntities))
            {
                _subscribedEntitiesRepository.UpsertSubscribedEntity(new SubscribedEntityModel
                {
                    SubscriptionId = subscriptionId,
                    EntityId = entityId,
                    EntityType = entityType
                });
            }
        }
        /// <summary>
        /// A default starts switched off: it is disabled, has no channels, days or monthly period,
        /// has a Closed window status and has never been handled. Its Id is left unset so the
        /// repository's upsert treats it as new.
        /// </summary>
        private static EnititiesEventsSubscriptionModel CreateDefaultSubscription(
            long userId,
            EntitiesEventsSubsctiptionNotificationPeriods type)
        {
            return new EnititiesEventsSubscriptionModel
            {
                OwnerId = userId,
                IsEnabled = false,
                EventType = 0,
                EnititiesEventsSubscriptionType = type,
                NotificationChannels = NotificationChannels.None,
                NotificationTime = null,
                NotificationDays = NotificationDays.None,
                MonthlyNotificationPeriod = MonthlyNotificationPeriods.None,
                Status = SubscriptionNotificationsWindowStatuses.Closed,
                HandledAt = null
            };
        }
        /// <summary>
        /// SubscribedEntities is not copied, because entity rows are stored separately by
        /// SyncSubscribedEntities after this model is saved.
        /// </summary>
        private static EnititiesEventsSubscriptionModel MapToModel(EnititiesEventsSubscriptionDto dto)
        {
            return new EnititiesEventsSubscriptionModel
            {
                Id = dto.Id,
                IsEnabled = dto.IsEnabled,
                OwnerId = dto.OwnerId,
                EventType = dto.EventType,
                EnititiesEventsSubscriptionType = dto.EnititiesEventsSubscriptionType,
                NotificationChannels = dto.NotificationChannels,
                NotificationTime = dto.NotificationTime,
                NotificationDays = dto.NotificationDays,
                MonthlyNotificationPeriod = dto.MonthlyNotificationPeriod,
                Status = dto.Status,
                HandledAt = dto.HandledAt
            };
        }
    }
}
