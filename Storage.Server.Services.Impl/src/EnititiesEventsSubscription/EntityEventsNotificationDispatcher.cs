/*
 * Builds and sends, for each subscription in a batch, an email about changes to the entities it
 * follows during the time window that has just come due. ProcessBatch takes one clock reading for
 * the whole batch and hands each id to ProcessSubscription. That method runs a chain of checks
 * (subscription, owner, organisation settings, allowed period, window due, user) and loads the
 * window's events. It passes them through the access filter, then sends either an inline digest
 * (Immediately) or a link to a generated report (other periods). Whatever happens inside, the
 * window is released through the repository, with the end mark advanced only when the body
 * finishes.
 */
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Entities;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.EnititiesEventsSubscription;
using Storage.Server.Services.Settings;
using System.Globalization;
using System.Net;
using System.Text;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription;

/// <summary>
/// Обработка окон подписок: сводка об изменениях своих сущностей в почту.
/// </summary>
public sealed class EntityEventsNotificationDispatcher : IEntityEventsNotificationDispatcher
{
    /// <summary>
    /// Fallback send time for scheduled periods when a subscription has no NotificationTime; it is
    /// read as the owner's local time of day, not UTC.
    /// </summary>
    private static readonly TimeSpan DefaultNotificationTime = TimeSpan.FromHours(9);

    private readonly IEnititiesEventsSubscriptionRepository _subscriptionRepository;
    private readonly IEntityEventRepository _entityEventRepository;
    private readonly ISubscriptionNotificationSender _sender;
    private readonly IAccessRightsService _accessRightsService;
    private readonly IUserRepository _userRepository;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IEntityEventsReportService _reportService;
    /// <summary>
    /// Supplies the owner's customer id and UTC offset in minutes, which drive the organisation
    /// settings lookup and the local-time schedule.
    /// </summary>
    private readonly ISubscriptionScheduleCache _scheduleCache;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly ISystemClock _clock;
    private readonly ILogger _logger;

    public EntityEventsNotificationDispatcher(
        IEnititiesEventsSubscriptionRepository subscriptionRepository,
        IEntityEventRepository entityEventRepository,
        ISubscriptionNotificationSender sender,
        IAccessRightsService accessRightsService,
        IUserRepository userRepository,
        ICustomerSettingsService customerSettingsService,
        IDocumentRepository documentRepository,
        IDocumentDirectoryRepository documentDirectoryRepository,
        IEntityEventsReportService reportService,
        ISubscriptionScheduleCache scheduleCache,
        IMessageSettingsService messageSettingsService,
        ISystemClock clock,
        ILoggerFactory loggerFactory)
    {
        _subscriptionRepository = subscriptionRepository;
        _entityEventRepository = entityEventRepository;
        _sender = sender;
        _accessRightsService = accessRightsService;
        _userRepository = userRepository;
        _customerSettingsService = customerSettingsService;
        _documentRepository = documentRepository;
        _documentDirectoryRepository = documentDirectoryRepository;
        _reportService = reportService;
        _scheduleCache = scheduleCache;
        _messageSettingsService = messageSettingsService;
        _clock = clock;
        // The logger category comes from the runtime type of the instance.
        _logger = loggerFactory.CreateLogger(GetType());
    }

    public void ProcessBatch(EntitiesEventsSubsctiptionNotificationPeriods period, ICollection<long> subscriptionIds)
    {
        ArgumentNullException.ThrowIfNull(subscriptionIds);
        // One timestamp serves the whole batch, so every subscription in it is judged against the
        // same instant and gets the same delivery time.
        var now = _clock.UtcNow.UtcDateTime;

        foreach (var subscriptionId in subscriptionIds)
        {
            // Each subscription is isolated: an exception is logged with its id and the loop goes
            // on to the next id.
            try
            {
                ProcessSubscription(subscriptionId, period, now);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка обработки окна подписки {SubscriptionId}.", subscriptionId);
            }
        }
    }

    private void ProcessSubscription(long subscriptionId, EntitiesEventsSubsctiptionNotificationPeriods period, DateTime now)
    {
        var subscription = _subscriptionRepository.GetSubscriptionById(subscriptionId);
        if (subscription == null)
            return;

        // Всегда освобождаем захват, даже при сбоях/пропуске — иначе нужен LockTimeout.
        var windowEnd = subscription.HandledAt ?? DateTime.MinValue;
        try
        {
            if (!subscription.IsEnabled)
                return;

            var owner = _scheduleCache.GetOwnerInfo(subscription.OwnerId);
            if (owner == null)
                return;

            // The order of checks matters: the aggregation window and allowed periods come from
            // these organisation settings, and the UTC offset comes from the cached owner, so both
            // must be loaded before the window end is computed.
            var orgSettings = SubscriptionOrgSettings.Get(_customerSettingsService, owner.CustomerId, _logger);
            if (!SubscriptionOrgSettings.IsEnabled(orgSettings))
                return;

            if (!IsPeriodAllowed(orgSettings, period))
                return;

            if (!TryGetWindowEnd(subscription, period, now, orgSettings, owner.UtcOffsetMinutes, out var prospectiveWindowEnd))
                return;

            // The owner is loaded from the user repository here. The cache entry above only
            // carries scheduling data, and the access filter and the mail culture need the full
            // user.
            var user = _userRepository.Get(subscription.OwnerId);
            if (user == null)
                return;

            var from = subscription.HandledAt ?? DateTime.MinValue;
            // The window runs from the last handled mark to the new end; for a subscription that
            // was never handled it starts at DateTime.MinValue, so all its stored events are
            // included.
            var events = _entityEventRepository.GetEventsForSubscription(subscription.Id, from, prospectiveWindowEnd);
            if (events.Count > 0)
            {
                // Events the owner cannot see are dropped here. If nothing is left, no mail is
                // sent, yet the window still advances below, so those events are not offered
                // again.
                var access = SubscriptionEventsAccessFilter.Filter(
                    _accessRightsService, _documentRepository, _documentDirectoryRepository, user, events);
                if (access != null && access.Events != null && access.Events.Count > 0)
                {
                    if (period == EntitiesEventsSubsctiptionNotificationPeriods.Immediately)
                    {
                        Notify(subscription, user, BuildDigestItems(access, user.Culture), null, now);
                    }
                    else
                    {
                        NotifyWithReport(subscription, user, period, from, prospectiveWindowEnd, access, now);
                    }
                }
            }

            // Reached after a send, after an empty window, and after a report that could not be
            // created, since NotifyWithReport only logs that case. In all three the window counts
            // as handled.
            windowEnd = prospectiveWindowEnd;
        }
        finally
        {
            _subscriptionRepository.ReleaseWindow(subscription.Id, windowEnd);
        }
    }

    /// <summary>
    /// Конец окна: для Immediate — текущий момент (если истекло окно агрегации);
    /// для остальных периодов — ближайший прошедший момент запуска по расписанию (локальное -> UTC).
    /// </summary>
    private static bool TryGetWindowEnd(EnititiesEventsSubscriptionModel subscription, EntitiesEventsSubsctiptionNotificationPeriods period,
        DateTime now, UsersEntitiesEventsSubscriptionSetting orgSettings, int utcOffsetMinutes, out DateTime windowEnd)
    {
        // Immediately uses the current moment as the window end, and is due once the aggregation
        // window has passed since HandledAt.
        if (period == EntitiesEventsSubsctiptionNotificationPeriods.Immediately)
        {
            windowEnd = now;
            return IsImmediateDue(subscription, now, orgSettings);
        }

        var dueLocal = GetDueScheduledInstant(subscription, period, now, utcOffsetMinutes);
        // When nothing is due the out value is default(DateTime) and the caller returns before
        // using it.
        windowEnd = dueLocal ?? default;
        return dueLocal.HasValue;
    }

    private List<EntityEventsSubscriptionDigestItem> BuildDigestItems(SubscriptionEventsAccess access, string culture)
    {
        // Events are grouped by entity, and each group counts distinct ActionId values, not
        // events. Example: three events on one document with actions A, A, B give a count of 2.
        var groups = access.Events
            .GroupBy(e => (e.EntityId, e.EntityType))
            .ToDictionary(g => g.Key, g => g.Select(e => e.ActionId).Distinct().Count());

        // Имена одним батчем (а не по одной сущности).
        var entityNames = SubscriptionEntityNames.Resolve(
            _documentRepository, _documentDirectoryRepository, groups.Keys.Where(key => access.IsReadable(key.Item1, key.Item2)).ToList());

        // Entities with the most distinct actions come first in the digest.
        return groups
            .Select(pair => new EntityEventsSubscriptionDigestItem
            {
                EntityId = pair.Key.Item1,
                EntityType = pair.Key.Item2,
                EntityName = entityNames.GetValueOrDefault(pair.Key) ?? SubscriptionTexts.DeletedEntityName(_messageSettingsService, culture, pair.Key.Item2),
                EventsCount = pair.Value
            })
            .OrderByDescending(item => item.EventsCount)
            .ToList();
    }

    /// <summary>
    /// Immediate: окно готово, если с предыдущего HandledAt прошло не меньше окна агрегации.
    /// </summary>
    private static bool IsImmediateDue(EnititiesEventsSubscriptionModel subscription, DateTime now, UsersEntitiesEventsSubscriptionSetting orgSettings)
        => (subscription.HandledAt ?? DateTime.MinValue).Add(SubscriptionOrgSettings.GetAggregationWindow(orgSettings)) <= now;

    /// <summary>
    /// Момент запуска расписания в UTC, если он уже наступил и окно ещё не обработано.
    /// Считается по дате/времени в локальной TZ владельца, затем переводится в UTC.
    /// </summary>
    private static DateTime? GetDueScheduledInstant(EnititiesEventsSubscriptionModel subscription, EntitiesEventsSubsctiptionNotificationPeriods period, DateTime now, int utcOffsetMinutes)
    {
        // The offset is added to move UTC into the owner's local time and subtracted later to come
        // back. Example: offset 180, now 07:30 UTC gives local 10:30. With a 09:00 run on a
        // flagged day that gives 09:00 local, which is 06:00 UTC. That result is dropped if
        // HandledAt is already at or after 06:00 UTC.
        var localNow = now.AddMinutes(utcOffsetMinutes);
        var time = subscription.NotificationTime?.ToTimeSpan() ?? DefaultNotificationTime;
        var latestLocal = GetLatestScheduledLocal(subscription, period, localNow, time);
        if (!latestLocal.HasValue)
            return null;

        var latestUtc = latestLocal.Value.AddMinutes(-utcOffsetMinutes);
        // The check against HandledAt makes each scheduled run fire once; later batches before the
        // next run get null.
        if (subscription.HandledAt.HasValue && subscription.HandledAt.Value >= latestUtc)
            return null;

        return latestUtc;
    }

    /// <summary>
    /// Последний запуск по расписанию в локальном времени (не позднее localNow).
    /// </summary>
    private static DateTime? GetLatestScheduledLocal(EnititiesEventsSubscriptionModel subscription, EntitiesEventsSubsctiptionNotificationPeriods period, DateTime localNow, TimeSpan time)
    {
        switch (period)
        {
            // Daily and Weekly differ only in which NotificationDays flags are set; both find the
            // most recent flagged day.
            case EntitiesEventsSubsctiptionNotificationPeriods.Daily:
            case EntitiesEventsSubsctiptionNotificationPeriods.Weekly:
                return GetLatestFlaggedDayLocal(subscription.NotificationDays, localNow, time);

            case EntitiesEventsSubsctiptionNotificationPeriods.Monthly:
            {
                var startDay = GetMonthlyStartDay(subscription.MonthlyNotificationPeriod);
                // Zero marks an unrecognised monthly setting, and such subscriptions never come
                // due.
                if (startDay == 0)
                    return null;

                // Days 1, 11 and 21 exist in every month, so this constructor and AddMonths(-1)
                // never fall on a missing date. Example: local 5 March 08:00 with start day 11
                // gives 11 March 09:00, which lies ahead, so 11 February 09:00 is returned.
                var candidate = new DateTime(localNow.Year, localNow.Month, startDay) + time;
                return candidate <= localNow ? candidate : candidate.AddMonths(-1);
            }

            default:
                return null;
        }
    }

    /// <summary>Последний отмеченный день (в пределах недели), время запуска которого уже наступило.</summary>
    private static DateTime? GetLatestFlaggedDayLocal(NotificationDays days, DateTime localNow, TimeSpan time)
    {
        // Checks today and the six days before it. Today qualifies only once its run time has
        // passed. Example: only Monday flagged, local Wednesday 08:00, time 09:00 returns Monday
        // 09:00. With no flags set the result is null.
        for (var back = 0; back < 7; back++)
        {
            var day = localNow.Date.AddDays(-back);
            if (IsTodayInNotificationDays(days, day.DayOfWeek) && day + time <= localNow)
                return day + time;
        }

        return null;
    }

    /// <summary>
    /// Начало месячного окна (локальная дата): первый/11/21-й день месяца.
    /// </summary>
    private static int GetMonthlyStartDay(MonthlyNotificationPeriods period)
    {
        // Any value other than the three listed maps to 0, which the caller treats as no schedule.
        return period switch
        {
            MonthlyNotificationPeriods.FirstDay => 1,
            MonthlyNotificationPeriods.EleventhDay => 11,
            MonthlyNotificationPeriods.TwentyFirstDay => 21,
            _ => 0
        };
    }

    /// <summary>
    /// Разрешён ли период настройками организации: <see cref="UsersEntitiesEventsSubscriptionSetting.AllowedSubscriptionPeriods"/>
    /// (битовая маска, 0 = разрешены все).
    /// </summary>
    private static bool IsPeriodAllowed(UsersEntitiesEventsSubscriptionSetting? orgSettings, EntitiesEventsSubsctiptionNotificationPeriods period)
    {
        // Missing org settings count as 0, which allows every period.
        var allowed = orgSettings?.AllowedSubscriptionPeriods ?? default;
        // HasFlag requires every bit of the requested period to be present in the organisation
        // mask.
        return allowed == default || allowed.HasFlag(period);
    }

    private static bool IsTodayInNotificationDays(NotificationDays days, DayOfWeek dayOfWeek)
    {
        // Bridges the framework DayOfWeek to the subscription's flag enum so a date can be tested
        // against the chosen days.
        var day = dayOfWeek switch
        {
            DayOfWeek.Monday => NotificationDays.Monday,
            DayOfWeek.Tuesday => NotificationDays.Tuesday,
            DayOfWeek.Wednesday => NotificationDays.Wednesday,
            DayOfWeek.Thursday => NotificationDays.Thursday,
            DayOfWeek.Friday => NotificationDays.Friday,
            DayOfWeek.Saturday => NotificationDays.Saturday,
            DayOfWeek.Sunday => NotificationDays.Sunday,
            _ => NotificationDays.None
        };
        return days.HasFlag(day);
    }

    private void NotifyWithReport(EnititiesEventsSubscriptionModel subscription, User owner, EntitiesEventsSubsctiptionNotificationPeriods period,
        DateTime from, DateTime to, SubscriptionEventsAccess access, DateTime deliverAt)
    {
        // The report covers the same window and the same filtered events as the digest would. When
        // it cannot be created the owner gets no mail, and the caller still advances the window.
        var report = _reportService.CreateReport(owner, period, from, to, access);
        if (report == null)
        {
            _logger.LogError("Не удалось создать отчёт по подписке {SubscriptionId} — уведомление со ссылкой не отправляется.", subscription.Id);
            return;
        }
        Notify(subscription, owner, null, report, deliverAt);
    }

    private void Notify(EnititiesEventsSubscriptionModel subscription, User owner, List<EntityEventsSubscriptionDigestItem>? items, EntityEventsReport? report, DateTime targetTime)
    {
        var culture = owner.Culture;
        // Exactly one of items and report is expected: a report selects the link body and report
        // subject, otherwise items are rendered as a list. Both paths are sent under the same
        // notification type, and the parameters carry whichever of the two was given.
        var body = report != null ? BuildReportEmailBody(report, culture) :
            BuildEmailBody(items!, culture);
        var subject = SubscriptionTexts.Get(_messageSettingsService, culture, report != null ? "Subscription.Report.Subject" : "Subscription.Digest.Subject");
        _sender.Send(subscription, owner, UserNotificationType.EntitiesEventsSubscriptionDigest, new UserNotificationEntitiesEventsSubscriptionParameters
        {
            SubscriptionId = subscription.Id,
            Period = subscription.EnititiesEventsSubscriptionType,
            Items = items,
            ReportDocumentId = report?.DocumentId,
            ReportName = report?.Name
        }, subject, body, targetTime);
    }

    private string BuildReportEmailBody(EntityEventsReport report, string culture)
    {
        // Both values are HTML-encoded before going into the template, which takes the link as {0}
        // and the name as {1}. Invariant culture keeps the formatting itself independent of the
        // server locale.
        var linkHtml = WebUtility.HtmlEncode(report.Url);
        var nameHtml = WebUtility.HtmlEncode(report.Name);
        return string.Format(CultureInfo.InvariantCulture, SubscriptionTexts.Get(_messageSettingsService, culture, "Subscription.Report.Body"), linkHtml, nameHtml);
    }

    private string BuildEmailBody(List<EntityEventsSubscriptionDigestItem> items, string culture)
    {
        // The body is the localized header followed by an HTML list with one line per entity, in
        // the order BuildDigestItems produced.
        var builder = new StringBuilder(SubscriptionTexts.Get(_messageSettingsService, culture, "Subscription.Digest.Header"));
        builder.Append("<ul>");
        foreach (var item in items)
        {
            var entityType = SubscriptionTexts.EntityLabel(_messageSettingsService, culture, item.EntityType);
            var entityName = WebUtility.HtmlEncode(item.EntityName);
            // The count is passed in so the localized word can be chosen for that number.
            var changesWord = SubscriptionTexts.ChangesWord(_messageSettingsService, culture, item.EventsCount);
            builder.Append($"<li>{entityType} \"{entityName}\": {item.EventsCount} {changesWord}</li>");
        }
        builder.Append("</ul>");
        return builder.ToString();
    }
}
