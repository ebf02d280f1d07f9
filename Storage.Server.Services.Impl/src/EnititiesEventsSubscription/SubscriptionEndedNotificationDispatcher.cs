/*
 * Sends each subscription owner one service email listing the entities whose access loss was
 * recorded, then clears the pending links to those loss events. ProcessBatch takes one UTC time
 * and filters pending losses to the requested subscriptions. It hands each subscription's group to
 * ProcessSubscription and logs a failure without stopping the other groups. ProcessSubscription
 * runs a chain of checks, builds the items and the HTML body, then removes the links and sends
 * only if that removal touched rows. BuildItems resolves entity names in one lookup, and
 * BuildEmailBody renders them in the owner's culture and UTC offset.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Entities;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Services.EnititiesEventsSubscription;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserActions;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription;

/// <summary>
/// Отправляет служебные уведомления о завершении подписки и снимает связи с размеченными событиями.
/// </summary>
public sealed class SubscriptionEndedNotificationDispatcher : ISubscriptionEndedNotificationDispatcher
{
    /// <summary>
    /// Day.month.year with 24-hour time. It is applied with the invariant culture, so the shape
    /// does not depend on the server locale.
    /// </summary>
    private const string EndedAtFormat = "dd.MM.yyyy HH:mm";

    private readonly IEntityEventRepository _entityEventRepository;
    private readonly IEnititiesEventsSubscriptionRepository _subscriptionRepository;
    private readonly ISubscriptionNotificationSender _sender;
    private readonly ISubscriptionScheduleCache _scheduleCache;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IUserRepository _userRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly ISystemClock _clock;
    private readonly ILogger _logger;

    public SubscriptionEndedNotificationDispatcher(IEntityEventRepository entityEventRepository, IEnititiesEventsSubscriptionRepository subscriptionRepository,
            ISubscriptionNotificationSender sender, ISubscriptionScheduleCache scheduleCache, ICustomerSettingsService customerSettingsService, IUserRepository userRepository,
            IDocumentRepository documentRepository, IDocumentDirectoryRepository documentDirectoryRepository, IMessageSettingsService messageSettingsService, ISystemClock clock, ILoggerFactory loggerFactory)
    {
        _entityEventRepository = entityEventRepository;
        _subscriptionRepository = subscriptionRepository;
        _sender = sender;
        _scheduleCache = scheduleCache;
        _customerSettingsService = customerSettingsService;
        _userRepository = userRepository;
        _documentRepository = documentRepository;
        _documentDirectoryRepository = documentDirectoryRepository;
        _messageSettingsService = messageSettingsService;
        _clock = clock;
        _logger = loggerFactory.CreateLogger(GetType());
    }

    public void ProcessBatch(ICollection<long> subscriptionIds)
    {
        ArgumentNullException.ThrowIfNull(subscriptionIds);
        // One timestamp serves the whole batch, so every group is checked against the same
        // aggregation cutoff and sent with the same time.
        var now = _clock.UtcNow.UtcDateTime;
        var idSet = new HashSet<long>(subscriptionIds);
        var pending = _entityEventRepository.GetPendingAccessLosses()
            .Where(loss => idSet.Contains(loss.SubscriptionId));
        // Группировка по идентификатору подписки выполняется без материализации выборки репозитория
        foreach (var group in pending.GroupBy(loss => loss.SubscriptionId))
        {
            // A failure in one subscription is only logged, so the remaining groups are still
            // processed.
            try
            {
                ProcessSubscription(group.Key, group.ToList(), now);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Ошибка отправки служебного уведомления о завершении подписки по группе {SubscriptionId}.", group.Key);
            }
        }
    }

    private void ProcessSubscription(long subscriptionId, List<SubscriptionAccessLossModel> losses, DateTime now)
    {
        var lossEventIds = losses.Select(loss => loss.EventId).ToList();
        var subscription = _subscriptionRepository.GetSubscriptionById(subscriptionId);
        // A subscription that no longer exists cannot be notified, so its links to these loss
        // events are removed without sending anything.
        if (subscription == null)
        {
            _entityEventRepository.RemoveSubscriptionLinks(subscriptionId, lossEventIds);
            return;
        }
        // From here on, a disabled subscription, missing cached owner info, disabled organization
        // settings or a missing user each return without touching the links.
        if (!subscription.IsEnabled)
        {
            return;
        }
        var info = _scheduleCache.GetOwnerInfo(subscription.OwnerId);
        if (info == null)
        {
            return;
        }
        var settings = SubscriptionOrgSettings.Get(_customerSettingsService, info.CustomerId, _logger);
        if (!SubscriptionOrgSettings.IsEnabled(settings))
        {
            return;
        }
        // Окно агрегации отсчитывается от самого раннего события группы
        if (losses.Min(loss => loss.CreatedAt) + SubscriptionOrgSettings.GetAggregationWindow(settings) > now)
        {
            // The group is held back until the window closes. With the earliest loss at 10:00 and
            // a 30-minute window the cutoff is 10:30, so a run at 10:20 returns here and a run at
            // 10:30 or later goes on.
            return;
        }
        var owner = _userRepository.Get(subscription.OwnerId);
        if (owner == null)
        {
            return;
        }
        // Items and body are built before the links are removed, so a failure while resolving
        // names or texts throws before any state changes.
        var items = BuildItems(losses, owner.Culture);
        var body = BuildEmailBody(subscription.EnititiesEventsSubscriptionType, items, info.UtcOffsetMinutes, owner.Culture);
        // Отправляет только снявший связи, чтобы при нескольких экземплярах не случилось дублирование отправки
        if (_entityEventRepository.RemoveSubscriptionLinks(subscriptionId, lossEventIds) == 0)
        {
            return;
        }
        var parameters = new UserNotificationEntitiesEventsSubscriptionEndedParameters
        {
            SubscriptionId = subscription.Id,
            Period = subscription.EnititiesEventsSubscriptionType,
            Items = items
        };
        // The subject is taken in the owner's culture, like the body.
        _sender.Send(subscription, owner, UserNotificationType.EntitiesEventsSubscriptionEnded, parameters, SubscriptionTexts.Get(_messageSettingsService, owner.Culture, "Subscription.Ended.Subject"),
            body, now);
    }

    /// <summary>
    /// Собирает пункты пакета из записей прекращения доступа, сохраняя исходный порядок времени фиксации.
    /// </summary>
    private List<EntityEventsSubscriptionEndedItem> BuildItems(List<SubscriptionAccessLossModel> losses, string culture)
    {
        // Distinct (id, type) pairs keep the name lookup to one call, even when an entity appears
        // in several loss events.
        var keys = losses.Select(loss => (loss.EntityId, loss.EntityType)).Distinct().ToList();
        var names = SubscriptionEntityNames.Resolve(_documentRepository, _documentDirectoryRepository, keys);
        // Entities without a resolved name get a localized deleted-entity label. EventId breaks
        // ties between losses recorded at the same instant, so the order is stable.
        return losses
            .OrderBy(loss => loss.CreatedAt)
            .ThenBy(loss => loss.EventId)
            .Select(loss => new EntityEventsSubscriptionEndedItem
            {
                EntityId = loss.EntityId,
                EntityType = loss.EntityType,
                EntityName = names.GetValueOrDefault((loss.EntityId, loss.EntityType)) ?? SubscriptionTexts.DeletedEntityName(_messageSettingsService, culture, loss.EntityType),
                EndedAt = loss.CreatedAt
            })
            .ToList();
    }

    /// <summary>
    /// The header text is a format string whose placeholder receives the localized period name.
    /// Each item becomes one list entry with a type label, a link and the local end time.
    /// </summary>
    private string BuildEmailBody(EntitiesEventsSubsctiptionNotificationPeriods period, List<EntityEventsSubscriptionEndedItem> items, int utcOffsetMinutes, string culture)
    {
        var builder = new StringBuilder(string.Format(CultureInfo.InvariantCulture, SubscriptionTexts.Get(_messageSettingsService, culture, "Subscription.Ended.Header"),
            SubscriptionTexts.PeriodName(_messageSettingsService, culture, period)));
        builder.Append("<ul>");
        foreach (var item in items)
        {
            // The URL and the name are HTML-encoded because they go into an attribute and into
            // markup. Folders get a folder URL; every other type gets a document URL.
            var link = WebUtility.HtmlEncode(item.EntityType == EntityTypes.Folder ? UserActionsHelper.GetFolderUrl(_messageSettingsService, item.EntityId) :
                    UserActionsHelper.GetDocumentUrl(_messageSettingsService, item.EntityId));
            var name = WebUtility.HtmlEncode(item.EntityName);
            // EndedAt is UTC and is shifted by the owner's offset before formatting. For example,
            // 21:30 with an offset of 180 minutes prints as 00:30 of the next day.
            var endedAt = item.EndedAt.AddMinutes(utcOffsetMinutes).ToString(EndedAtFormat, CultureInfo.InvariantCulture);
            builder.Append($"<li>{SubscriptionTexts.EntityLabel(_messageSettingsService, culture, item.EntityType)} <a href=\"{link}\">{name}</a> — {endedAt}</li>");
        }
        builder.Append("</ul>");
        return builder.ToString();
    }
}
