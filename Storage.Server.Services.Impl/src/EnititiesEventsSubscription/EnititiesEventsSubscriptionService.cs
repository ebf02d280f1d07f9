/*
 * Manages each user's event subscriptions. A subscription row holds the period type, channels and
 * schedule, and its subscribed entities (documents or directories) are stored in a separate
 * repository and joined in by MapToDto on every read. The first read for a user with no
 * subscriptions creates one default per period type. Upsert fixes the type of an existing
 * subscription, checks the day rules and returns the existing subscription when a new one repeats
 * a type. It then writes the row and replaces the entity list. Entities to add pass through
 * GetReadableKeys first, and those the user cannot read are returned as rejected instead of
 * stored.
 */
using Microsoft.Extensions.Internal;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Dal.Files;
using Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Contracts.EnititiesEventsSubscription.Services;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.AccessRights;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription;

/// <summary>
/// Stateless apart from its injected repositories and clock, so one instance can serve calls for
/// any user; the user is always passed per call.
/// </summary>
public sealed class EnititiesEventsSubscriptionService : IEnititiesEventsSubscriptionService
{
    private readonly IEnititiesEventsSubscriptionRepository _subscriptionRepository;
    private readonly ISubscribedEntitiesRepository _subscribedEntitiesRepository;
    /// <summary>
    /// Built in the constructor rather than injected, so the access-rights, document and directory
    /// repositories are reached only through it.
    /// </summary>
    private readonly SubscriptionReadAccessResolver _readAccessResolver;
    /// <summary>
    /// Source of the current time for ResetHandledAt calls, stamped as a UTC DateTime.
    /// </summary>
    private readonly ISystemClock _clock;

    public EnititiesEventsSubscriptionService(
        IEnititiesEventsSubscriptionRepository subscriptionRepository,
        ISubscribedEntitiesRepository subscribedEntitiesRepository,
        IAccessRightsService accessRightsService,
        IDocumentRepository documentRepository,
        IDocumentDirectoryRepository documentDirectoryRepository,
        ISystemClock clock)
    {
        _subscriptionRepository = subscriptionRepository;
        _subscribedEntitiesRepository = subscribedEntitiesRepository;
        _readAccessResolver = new SubscriptionReadAccessResolver(
            accessRightsService,
            documentRepository,
            documentDirectoryRepository);
        _clock = clock;
    }

    public EnititiesEventsSubscriptionDto GetSubscriptionById(long id)
    {
        // A missing id becomes a NotFound ApiException with code 51001 rather than a null return.
        var subscription = _subscriptionRepository.GetSubscriptionById(id);
        if (subscription is null)
            throw new ApiException(ApiStatusCode.NotFound, 51001,
                $"Subscription With Id \"{id}\" was not found");

        var entities = _subscribedEntitiesRepository.GetSubscribedEntitiesBySubscriptionId(id);
        return MapToDto(subscription, entities);
    }

    public ICollection<EnititiesEventsSubscriptionDto> GetUserSubscriptions(long userId)
    {
        var list = _subscriptionRepository.GetSubscriptionsByOwnerId(userId);
        // Seeding happens only when the owner has no subscriptions at all; an owner missing just
        // one type gets nothing added here. Each default is written through UpsertSubscription and
        // the stored result is kept, so the returned ids are real.
        if (list.Count == 0)
        {
            list = Enum.GetValues<EntitiesEventsSubsctiptionNotificationPeriods>()
                .Select(type => _subscriptionRepository.UpsertSubscription(CreateDefaultSubscription(userId, type)))
                .ToList();
        }

        // Sorted by the period enum value. Entities are fetched with one repository call per
        // subscription.
        return list
            .OrderBy(model => model.EnititiesEventsSubscriptionType)
            .Select(model => MapToDto(model, _subscribedEntitiesRepository.GetSubscribedEntitiesBySubscriptionId(model.Id)))
            .ToList();
    }

    public EnititiesEventsSubscriptionDto UpsertSubscription(EnititiesEventsSubscriptionDto subscription, User user)
    {
        if (subscription is null)
            throw new ApiException(ApiStatusCode.BadRequest, 51012, nameof(subscription));

        ArgumentNullException.ThrowIfNull(user);

        // Only a positive id is looked up; zero or a negative id leaves existingSubscription null.
        var existingSubscription = subscription.Id > 0
            ? _subscriptionRepository.GetSubscriptionById(subscription.Id)
            : null;

        // The stored type overwrites the caller's DTO before validation, so an existing
        // subscription can never change type and the day rules are checked against the stored
        // type.
        if (existingSubscription is not null)
            subscription.EnititiesEventsSubscriptionType = existingSubscription.EnititiesEventsSubscriptionType;

        ValidateNotificationDays(subscription.EnititiesEventsSubscriptionType, subscription.NotificationDays);

        // A new subscription whose type the owner already has is not created. The existing one is
        // returned as stored, and the DTO's settings and entities are ignored.
        if (subscription.Id == 0)
        {
            var existingType = _subscriptionRepository.GetSubscriptionsByOwnerId(subscription.OwnerId).FirstOrDefault(model => model.EnititiesEventsSubscriptionType == subscription.EnititiesEventsSubscriptionType);
            if (existingType is not null)
                return GetSubscriptionById(existingType.Id);
        }

        // MapToModel always sends status Open and a null HandledAt, whatever the DTO carried.
        var updatedSubscription = _subscriptionRepository.UpsertSubscription(MapToModel(subscription));
        // ResetHandledAt runs only on a change from disabled to enabled, stamping the current UTC
        // time; enabling a new subscription or saving an already enabled one does not call it.
        if (existingSubscription is not null &&
            !existingSubscription.IsEnabled &&
            updatedSubscription.IsEnabled)
        {
            _subscriptionRepository.ResetHandledAt(updatedSubscription.Id, _clock.UtcNow.UtcDateTime);
        }

        // Entities are synced after the upsert because the new subscription id is needed. The
        // result is then re-read, so it shows the stored entity list. The rejected list is
        // attached afterwards because GetSubscriptionById never fills it.
        var rejectedEntities = SyncSubscribedEntities(updatedSubscription.Id, subscription.SubscribedEntities, user);
        var result = GetSubscriptionById(updatedSubscription.Id);
        result.RejectedEntities = rejectedEntities;

        return result;
    }

    public void ResetCustomerSubscriptionsWindow(int customerId)
    {
        // Stamps the current UTC time on all subscriptions of the given customer in one repository
        // call.
        _subscriptionRepository.ResetHandledAtForCustomer(customerId, _clock.UtcNow.UtcDateTime);
    }

    public void DeleteEntityFromAllUserSubscriptions(long userId, SubscribedEntityDto entity)
    {
        if (entity is null)
            throw new ApiException(ApiStatusCode.BadRequest, 51012, nameof(entity));

        // Removes the entity from every subscription owned by userId; no access check is made for
        // removals.
        _subscribedEntitiesRepository.DeleteEntityFromOwnerSubscriptions(userId, entity.EntityId, entity.EntityType);
    }

    public ICollection<SubscribedEntityDto> AddEntitiesToSubscriptions(ICollection<long> subscriptionIds, ICollection<SubscribedEntityDto> entities, User user)
    {
        // Empty or null id and entity lists are both rejected with BadRequest code 51012, the same
        // code used for the other argument errors here.
        if (subscriptionIds == null || subscriptionIds.Count == 0)
            throw new ApiException(ApiStatusCode.BadRequest, 51012, nameof(subscriptionIds));

        if (entities == null || entities.Count == 0)
            throw new ApiException(ApiStatusCode.BadRequest, 51012, nameof(entities));

        ArgumentNullException.ThrowIfNull(user);

        // Duplicate keys are dropped, so the result never repeats a key. For example,
        // [(5,Document),(5,Document),(7,Directory)] becomes two keys.
        var requestedKeys = entities
            .Select(entity => (EntityId: entity.EntityId, EntityType: entity.EntityType))
            .Distinct()
            .ToList();

        // Access is checked once for all keys and reused for every subscription, and repeated
        // subscription ids are handled once.
        var readableKeys = GetReadableKeys(requestedKeys, user);
        foreach (var subscriptionId in subscriptionIds.Distinct())
        {
            var existingKeys = _subscribedEntitiesRepository.GetSubscribedEntitiesBySubscriptionId(subscriptionId)
                .Select(entity => (entity.EntityId, entity.EntityType))
                .ToHashSet();

            // Adds only missing readable keys and never removes entries, unlike
            // SyncSubscribedEntities, which replaces the whole list.
            foreach (var (entityId, entityType) in readableKeys.Where(key => !existingKeys.Contains(key)))
            {
                _subscribedEntitiesRepository.UpsertSubscribedEntity(new SubscribedEntityModel
                {
                    SubscriptionId = subscriptionId,
                    EntityId = entityId,
                    EntityType = entityType
                });
            }
        }

        // Rejections depend only on read access, not on which subscriptions already held the key.
        return requestedKeys
            .Where(key => !readableKeys.Contains(key))
            .Select(key => new SubscribedEntityDto { EntityId = key.EntityId, EntityType = key.EntityType })
            .ToList();
    }

    /// <summary>
    /// A null entity sequence maps to an empty list, so SubscribedEntities is never null in the
    /// DTO.
    /// </summary>
    private static EnititiesEventsSubscriptionDto MapToDto(EnititiesEventsSubscriptionModel model, IEnumerable<SubscribedEntityModel> entities)
    {
        return new EnititiesEventsSubscriptionDto
        {
            Id = model.Id,
            IsEnabled = model.IsEnabled,
            OwnerId = model.OwnerId,
            EnititiesEventsSubscriptionType = model.EnititiesEventsSubscriptionType,
            NotificationChannels = model.NotificationChannels,
            NotificationTime = model.NotificationTime,
            NotificationDays = model.NotificationDays,
            MonthlyNotificationPeriod = model.MonthlyNotificationPeriod,
            Status = model.Status,
            HandledAt = model.HandledAt,
            SubscribedEntities = (entities ?? Enumerable.Empty<SubscribedEntityModel>()).Select(entity => new SubscribedEntityDto
            {
                EntityId = entity.EntityId,
                EntityType = entity.EntityType
            }).ToList()
        };
    }

    /// <summary>
    /// Sync an DTO-provided FULL list of entities with the actual subscription.
    /// Delete entities that are not in the DTO, add entities that are absent.
    /// Returns collection of upload but not synced.
    /// </summary>
    private List<SubscribedEntityDto> SyncSubscribedEntities(long subscriptionId, IEnumerable<SubscribedEntityDto> desiredEntities, User user)
    {
        // Example: existing {A,B} and desired {B,C}. A is deleted and B is left untouched without
        // a new access check. Only C is checked, then stored if readable or returned as rejected.
        // A null desired list deletes every existing entity.
        var existingKeys = _subscribedEntitiesRepository.GetSubscribedEntitiesBySubscriptionId(subscriptionId)
            .Select(entity => (entity.EntityId, entity.EntityType))
            .ToHashSet();

        var desiredKeys = (desiredEntities ?? Enumerable.Empty<SubscribedEntityDto>())
            .Select(entity => (entity.EntityId, entity.EntityType))
            .ToHashSet();

        // Deletions need no access check and run before any additions.
        foreach (var (entityId, entityType) in existingKeys.Except(desiredKeys))
            _subscribedEntitiesRepository.DeleteSubscribedEntity(subscriptionId, entityId, entityType);

        var keysToSync = desiredKeys.Except(existingKeys).ToList();
        var readableKeys = GetReadableKeys(keysToSync, user);

        foreach (var (entityId, entityType) in keysToSync.Where(key => readableKeys.Contains(key)))
        {
            _subscribedEntitiesRepository.UpsertSubscribedEntity(new SubscribedEntityModel
            {
                SubscriptionId = subscriptionId,
                EntityId = entityId,
                EntityType = entityType
            });
        }

        return keysToSync
            .Where(key => !readableKeys.Contains(key))
            .Select(key => new SubscribedEntityDto { EntityId = key.EntityId, EntityType = key.EntityType })
            .ToList();
    }

    /// <summary>
    /// Keys are grouped by type, so the resolver gets one call per type with all the ids of that
    /// type. Keys of any type other than Document or Directory are filtered out, never become
    /// readable and so always end up rejected by the callers.
    /// </summary>
    private HashSet<(long EntityId, EntityTypes EntityType)> GetReadableKeys(List<(long EntityId, EntityTypes EntityType)> keys, User user)
    {
        var readableKeys = new HashSet<(long EntityId, EntityTypes EntityType)>();
        foreach (var groupedByType in keys
            .Where(key => key.EntityType is EntityTypes.Document or EntityTypes.Directory)
            .GroupBy(key => key.EntityType))
        {
            var ids = groupedByType.Select(key => key.EntityId).ToList();
            foreach (var id in _readAccessResolver.GetReadableIds(user, groupedByType.Key, ids))
                readableKeys.Add((id, groupedByType.Key));
        }

        return readableKeys;
    }

    private static void ValidateNotificationDays(EntitiesEventsSubsctiptionNotificationPeriods type, NotificationDays days)
    {
        // Counts the set day flags. For example, Monday|Friday gives 2, which passes the Daily
        // rule (at least one day) but fails Weekly (exactly one). Immediately and Monthly are not
        // checked.
        var daysCount = System.Numerics.BitOperations.PopCount((uint)days);

        if (type == EntitiesEventsSubsctiptionNotificationPeriods.Daily && daysCount == 0)
            throw new ApiException(ApiStatusCode.BadRequest, 51012, "Для ежедневной подписки должен быть выбран хотя бы один день недели.");

        if (type == EntitiesEventsSubsctiptionNotificationPeriods.Weekly && daysCount != 1)
            throw new ApiException(ApiStatusCode.BadRequest, 51012, "Для еженедельной подписки должен быть выбран ровно один день недели.");
    }

    /// <summary>
    /// The defaults satisfy ValidateNotificationDays: Daily selects Monday to Friday (5 days) and
    /// Weekly selects only Monday. All are enabled, have an open window and no time or HandledAt
    /// set. Immediately uses only the Bell channel, and the rest use Bell and Email. The switch has
    /// no fallback arm, so an enum value not listed here makes GetUserSubscriptions throw a
    /// SwitchExpressionException while seeding.
    /// </summary>
    private static EnititiesEventsSubscriptionModel CreateDefaultSubscription(long userId, EntitiesEventsSubsctiptionNotificationPeriods type)
    {
        return type switch
        {
            EntitiesEventsSubsctiptionNotificationPeriods.Immediately => new EnititiesEventsSubscriptionModel
            {
                OwnerId = userId,
                IsEnabled = true,
                EnititiesEventsSubscriptionType = type,
                NotificationChannels = NotificationChannels.Bell,
                NotificationTime = null,
                NotificationDays = NotificationDays.None,
                MonthlyNotificationPeriod = MonthlyNotificationPeriods.Unknown,
                Status = SubscriptionNotificationsWindowStatuses.Open,
                HandledAt = null
            },
            EntitiesEventsSubsctiptionNotificationPeriods.Daily => new EnititiesEventsSubscriptionModel
            {
                OwnerId = userId,
                IsEnabled = true,
                EnititiesEventsSubscriptionType = type,
                NotificationChannels = NotificationChannels.Bell | NotificationChannels.Email,
                NotificationTime = null,
                NotificationDays = NotificationDays.Monday | NotificationDays.Tuesday | NotificationDays.Wednesday | NotificationDays.Thursday | NotificationDays.Friday,
                MonthlyNotificationPeriod = MonthlyNotificationPeriods.Unknown,
                Status = SubscriptionNotificationsWindowStatuses.Open,
                HandledAt = null
            },
            EntitiesEventsSubsctiptionNotificationPeriods.Weekly => new EnititiesEventsSubscriptionModel
            {
                OwnerId = userId,
                IsEnabled = true,
                EnititiesEventsSubscriptionType = type,
                NotificationChannels = NotificationChannels.Bell | NotificationChannels.Email,
                NotificationTime = null,
                NotificationDays = NotificationDays.Monday,
                MonthlyNotificationPeriod = MonthlyNotificationPeriods.StartMonth,
                Status = SubscriptionNotificationsWindowStatuses.Open,
                HandledAt = null
            },
            EntitiesEventsSubsctiptionNotificationPeriods.Monthly => new EnititiesEventsSubscriptionModel
            {
                OwnerId = userId,
                IsEnabled = true,
                EnititiesEventsSubscriptionType = type,
                NotificationChannels = NotificationChannels.Bell | NotificationChannels.Email,
                NotificationTime = null,
                NotificationDays = NotificationDays.None,
                MonthlyNotificationPeriod = MonthlyNotificationPeriods.StartMonth,
                Status = SubscriptionNotificationsWindowStatuses.Open,
                HandledAt = null
            }
        };
    }

    /// <summary>
    /// Status and HandledAt are never taken from the DTO, so callers cannot set them through
    /// UpsertSubscription; the subscribed entities are written separately by
    /// SyncSubscribedEntities.
    /// </summary>
    private static EnititiesEventsSubscriptionModel MapToModel(EnititiesEventsSubscriptionDto dto)
    {
        return new EnititiesEventsSubscriptionModel
        {
            Id = dto.Id,
            IsEnabled = dto.IsEnabled,
            OwnerId = dto.OwnerId,
            EnititiesEventsSubscriptionType = dto.EnititiesEventsSubscriptionType,
            NotificationChannels = dto.NotificationChannels,
            NotificationTime = dto.NotificationTime,
            NotificationDays = dto.NotificationDays,
            MonthlyNotificationPeriod = dto.MonthlyNotificationPeriod,
            Status = SubscriptionNotificationsWindowStatuses.Open,
            HandledAt = null
        };
    }
}
