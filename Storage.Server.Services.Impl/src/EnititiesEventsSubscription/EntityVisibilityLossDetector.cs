using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.EnititiesEventsSubscription;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription;

/// <summary>
///     Детектор событий потери видимости подписанного пользователя сущности. Обнаруживает подписки, у которых
///     подписанный больше не имеет прав на изменённую сущность (перемещено в недоступную зону, потеря прав и т.д.),
///     откатывает накопленные события этих подписок, добавляет событие <see cref="SubscriptionEntityEventTypes.Loss"/>
///     и удаляет эту сущность из подписанных — гарантия, что следующее событие на неё создаст новое уведомление.
/// </summary>
public sealed class EntityVisibilityLossDetector : IEntityVisibilityLossDetector
{
    private readonly ISubscribedEntitiesRepository _subscribedEntitiesRepository;
    private readonly IEnititiesEventsSubscriptionRepository _subscriptionRepository;
    private readonly IEntityEventRepository _entityEventRepository;
    private readonly IUserRepository _userRepository;
    private readonly IAccessRightsService _accessRightsService;
    private readonly ILogger _logger;

    public EntityVisibilityLossDetector(
        ISubscribedEntitiesRepository subscribedEntitiesRepository,
        IEnititiesEventsSubscriptionRepository subscriptionRepository,
        IEntityEventRepository entityEventRepository,
        IUserRepository userRepository,
        IAccessRightsService accessRightsService,
        ILoggerFactory loggerFactory)
    {
        _subscribedEntitiesRepository = subscribedEntitiesRepository;
        _subscriptionRepository = subscriptionRepository;
        _entityEventRepository = entityEventRepository;
        _userRepository = userRepository;
        _accessRightsService = accessRightsService;
        _logger = loggerFactory.CreateLogger(GetType());
    }

    /// <inheritdoc />
    public void DetectAccessLoss(EntityTypes entityType, long entityId, ICollection<long> revokedUserIds)
    {
        // A null or empty list means no one lost access, so the method returns without querying
        // the repository.
        if (revokedUserIds == null || revokedUserIds.Count == 0)
        {
            return;
        }

        try
        {
            // Only subscriptions whose owners are in the revoked list are loaded; for each of
            // them, access is checked again in ProcessMatch.
            var matches = _subscribedEntitiesRepository.GetSubscribedEntitiesForOwners(entityId, entityType, revokedUserIds);

            foreach (var match in matches)
            {
                // Each match is handled in its own try block, so a failure on one subscription
                // does not stop the others from being processed.
                try
                {
                    ProcessMatch(match, entityType, entityId);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Не удалось обработать потерю доступа для подписки {SubscriptionId}.", match.SubscriptionId);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Не удалось выполнить детекцию потери доступа для сущности {EntityType}/{EntityId}.", entityType, entityId);
        }
    }

    /// <summary>
    ///     Отписывает от сущности глобальной корзины всех владельцев подписок, кроме суперадминов: у них сущность
    ///     удаляется из подписанных. Суперадмины видят корзину и остаются подписанными.
    /// </summary>
    public void UnsubscribeNonSuperAdmins(EntityTypes entityType, long entityId)
    {
        try
        {
            // All subscriptions to the entity are loaded, and the super-admin filter is applied to
            // each one separately.
            var matches = _subscribedEntitiesRepository.GetSubscribedEntities(new[] { entityId }, entityType);

            foreach (var match in matches)
            {
                try
                {
                    ProcessGlobalTrashMatch(match, entityType, entityId);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Не удалось обработать отписку от глобальной корзины для подписки {SubscriptionId}.", match.SubscriptionId);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Не удалось выполнить отписку от глобальной корзины для сущности {EntityType}/{EntityId}.", entityType, entityId);
        }
    }

    /// <summary>Отписывает одного пользователя от сущности, если он не суперадмин.</summary>
    private void ProcessGlobalTrashMatch(SubscribedEntityModel match, EntityTypes entityType, long entityId)
    {
        var subscription = _subscriptionRepository.GetSubscriptionById(match.SubscriptionId);
        if (subscription == null)
        {
            return;
        }

        var owner = _userRepository.Get(subscription.OwnerId, null);
        // A missing owner is skipped, and the subscription keeps the entity.
        if (owner == null || owner.IsSuperAdmin())
        {
            return;
        }

        _subscribedEntitiesRepository.DeleteSubscribedEntity(match.SubscriptionId, entityId, entityType);
    }

    /// <summary>
    ///     Обрабатывает одного подписанного: если у владельца подписки больше нет права на чтение сущности, отвязывает
    ///     накопленные события сущности в этой подписке, добавляет событие потери и привязывает его к подписке,
    ///     а затем удаляет сущность из подписанных.
    /// </summary>
    private void ProcessMatch(SubscribedEntityModel match, EntityTypes entityType, long entityId)
    {
        var subscription = _subscriptionRepository.GetSubscriptionById(match.SubscriptionId);
        if (subscription == null)
        {
            return;
        }

        var owner = _userRepository.Get(subscription.OwnerId, null);
        if (owner == null)
        {
            return;
        }

        // Access is checked again at this point because the owner may still have read rights
        // through another path, such as a group or a parent folder; in that case nothing changes.
        if (_accessRightsService.HasRights(entityId, owner, entityType, AccessType.Read))
        {
            return;
        }

        // The subscription's pending events for this entity are detached first, so that only the
        // loss event is left to report.
        _entityEventRepository.UnlinkEntityEvents(match.SubscriptionId, entityId, entityType, 1);

        // ActionId 0 keeps the loss event out of any real action's group, so it is not merged with
        // other events in the report's grouping.
        var lossEvent = _entityEventRepository.AddEvent(new EntityEventModel
        {
            ActionId = 0,
            EntityId = entityId,
            EntityType = entityType,
            EventType = Storage.Server.Contracts.EnititiesEventsSubscription.Consts.DiskEntityEventsConsts.AccessRightsLost,
            CreatedAt = DateTime.UtcNow
        });
        _entityEventRepository.LinkSubscriptions(lossEvent.Id, new long[] { match.SubscriptionId });

        // The subscribed entity is removed last, after the loss event has been linked; a failure
        // before this step leaves the entity subscribed, so the loss is detected again next time.
        _subscribedEntitiesRepository.DeleteSubscribedEntity(match.SubscriptionId, entityId, entityType);
    }
}
