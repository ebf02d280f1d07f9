/*
 * Manages each user's mail and bell reminders for calendar events: it works out when they fire,
 * dispatches the due ones, and keeps them in step when an event or its reminder list changes.
 * Notify is a polling pass: it reads ongoing reminders, sorts them in parallel into expired, mail
 * and bell groups, then writes statuses back. For mail it saves a reminder task, and bell
 * reminders go to the message bus. Process reconciles a user's requested reminder list with the
 * stored one, then refreshes or seeds reminders for other users who can see the event. All send
 * times go through CalculateNotificationTime, which moves a past mail reminder of a recurring
 * event to a later occurrence. Create and removals record an event customization whenever the
 * result no longer matches the calendar's default templates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Impl.Events;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Notifications.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Notifications;

public sealed class UserEventNotificationsService : IUserEventNotificationsService
{
    private readonly IUserEventNotificationsRepository _userEventNotificationsRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IUserService _userService;
    private readonly ICalendarService _calendarService;
    private readonly ISessionProvider _sessionProvider;
    private readonly IEventRepository _eventRepository;
    private readonly INotificationRepository _notificationRepository;
    private readonly IEventNotificationRepository _eventNotificationRepository;
    private readonly IUserAccessRightsRepository _accessRightsRepository;
    private readonly IContactRepository _contactRepository;
    private readonly ILogger _logger;
    /// <summary>
    /// Bounds of the occurrence search in FindUpcomingNotificationTime. It runs from 2 days before
    /// now to 1500 days after now plus the reminder's own interval.
    /// </summary>
    private const int RecurrenceLookbehindDays = 2;
    private const int RecurrenceLookaheadDays = 1500;

    public UserEventNotificationsService(
        IUserEventNotificationsRepository userEventNotificationsRepository,
        ISingleRmqBus singleRmqBus,
        IUserService userService,
        ICalendarService calendarService,
        ISessionProvider sessionProvider,
        IEventRepository eventRepository,
        IEventNotificationRepository eventNotificationRepository,
        INotificationRepository notificationRepository,
        IUserAccessRightsRepository accessRightsRepository,
        IContactRepository contactRepository,
        ILoggerFactory loggerFactory)
    {
        _userEventNotificationsRepository = userEventNotificationsRepository;
        _singleRmqBus = singleRmqBus;
        _userService = userService;
        _calendarService = calendarService;
        _sessionProvider = sessionProvider;
        _eventRepository = eventRepository;
        _eventNotificationRepository = eventNotificationRepository;
        _notificationRepository = notificationRepository;
        _accessRightsRepository = accessRightsRepository;
        _contactRepository = contactRepository;
        _logger = loggerFactory.CreateLogger<UserEventNotificationsService>();
    }

    public void Notify()
    {
        // One session is shared by the initial read, the mail row updates and the Sent status
        // update. The Completed update at the end does not pass it.
        using var sharedDbContext = _sessionProvider.Get();
        var notifications = _userEventNotificationsRepository.Ongoing(sharedDbContext);
        // Concurrent collections are used because the Parallel.ForEach body below adds to them
        // from up to 10 threads at once.
        var mailNotifications = new ConcurrentBag<UserEventNotification>();
        var bellNotifications = new ConcurrentBag<UserEventNotification>();
        var markAsCompleted = new ConcurrentBag<long>();
        var updateStatus = new ConcurrentBag<long>();
        // Owner cache shared across threads, so that later mail reminders for the same owner
        // usually skip the user lookup.
        var users = new ConcurrentDictionary<long, User>();
        // Captured once so every notification in this pass is judged against the same instant.
        var now = DateTime.UtcNow;

        Parallel.ForEach(notifications, new ParallelOptions { MaxDegreeOfParallelism = 10 }, notification =>
        {
            // Mail gets two minutes of grace and bell gets none. At now = 10:00, a mail reminder
            // due at 9:59 is still sent while one due at 9:57 is completed unsent; a bell reminder
            // due at 9:59 is completed.
            var cutoff = notification.Type == UserEventNotificationType.Mail
                ? now.AddMinutes(-2)
                : now;

            if (notification.NotifyAt < cutoff)
            {
                // Only mail expiries are logged, so expired bell reminders are completed silently.
                LogExpiredMailNotification(notification);
                markAsCompleted.Add(notification.Id);
                return;
            }

            switch (notification.Type)
            {
                case UserEventNotificationType.Mail:
                    var mailEventNotification = ProcessMailNotification(notification, users);
                    // A null result leaves the switch through break, so the notification still
                    // reaches the Sent marking below, with no mail task linked.
                    if (mailEventNotification == null)
                        break;
                    // Links the row to its reminder task, which DeleteNotifications later marks
                    // Deleted.
                    notification.MailNotificationId = mailEventNotification.Id;
                    mailNotifications.Add(notification);
                    break;
                case UserEventNotificationType.Bell:
                    bellNotifications.Add(notification);
                    break;
                default:
                    // Unknown types return before the status change, so they stay untouched.
                    return;
            }

            // The status is changed on the in-memory object. For mail rows it is also saved
            // through the Update loop below.
            notification.Status = UserEventNotificationStatus.Sent;
            updateStatus.Add(notification.Id);
        });

        // Writes run one after another after the parallel loop ends, on the shared session.
        foreach (var notification in mailNotifications)
        {
            _userEventNotificationsRepository.Update(notification, sharedDbContext);
        }

        // Called even when nothing was sent, passing an empty id list.
        _userEventNotificationsRepository.UpdateStatus(updateStatus.ToList(),
            UserEventNotificationStatus.Sent, sharedDbContext);

        if (bellNotifications.FastAny())
        {
            // Bell reminders are grouped in batches of 20, and each batch is sent as one
            // SendNotificationToBellMessage.
            bellNotifications.Batch(20, x => _singleRmqBus.Publish(
                new SendNotificationToBellMessage
                {
                    Notifications = x.ToList()
                }));
        }

        if (markAsCompleted.FastAny())
        {
            _userEventNotificationsRepository.UpdateStatus(
                markAsCompleted.ToList(),
                UserEventNotificationStatus.Completed);
        }
    }

    private void LogExpiredMailNotification(UserEventNotification notification)
    {
        // Only mail reminders are logged, and only when Warning is enabled, so the message
        // arguments are not built needlessly.
        if (notification.Type != UserEventNotificationType.Mail || !_logger.IsEnabled(LogLevel.Warning))
            return;

        _logger.LogWarning(
            "Письмо-напоминание пропущено: срок истёк до создания задачи. NotificationId: {NotificationId}, EventId: {EventId}, NotifyAt: {NotifyAt}",
            notification.Id,
            notification.EventId,
            notification.NotifyAt);
    }

    private EventNotification? ProcessMailNotification(
        UserEventNotification notification,
        ConcurrentDictionary<long, User> users)
    {
        // The user is fetched once and then cached. A missing owner makes the reminder be skipped
        // with a warning.
        if (!users.TryGetValue(notification.OwnerId, out var user))
        {
            user = _userService.GetByIds([notification.OwnerId], false).FirstOrDefault();
            if (user == null)
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning(
                        "Письмо-напоминание пропущено: пользователь не найден. NotificationId: {NotificationId}, OwnerId: {OwnerId}",
                        notification.Id,
                        notification.OwnerId);
                }

                return null;
            }

            // If another thread stored the same user first, the update function keeps that entry.
            users.AddOrUpdate(user.Id, user, (_, u) => u);
        }

        const string key = "Email.Variable";
        const EntityTypes entityType = EntityTypes.UserEventNotification;
        // The reminder task fires at NotifyAt. Its hash is derived from the notification id, the
        // entity type and the key.
        var reminderTask = new EventNotification
        {
            EntityType = entityType,
            EntityId = notification.Id,
            Key = key,
            Date = notification.NotifyAt.Value,
            Hash = notification.Id.GetEntityHash(entityType, key)
        };

        return _eventNotificationRepository.SaveReminderTask(reminderTask);
    }

    public void Process(
        SaveUserEventNotificationsRequest request,
        ISessionContext dbContext,
        bool bIsNewEvent = false
    )
    {
        // A new event cannot have stored reminders yet, so the lookup is skipped.
        var existingNotifications = !bIsNewEvent
            ? _userEventNotificationsRepository.GetByEvent([request.Event.Id], request.User.Id, true, dbContext)
            : [];
        // A null list counts as empty, so every stored reminder of this user on the event is
        // removed below.
        request.Notifications ??= [];

        // Stored ids missing from the request are removed. New entries carry Id 0 and never match
        // a stored id.
        var notificationIdsToRemove =
            existingNotifications.Select(n => n.Id).Except(request.Notifications.Select(e => e.Id)).ToList();
        if (notificationIdsToRemove.FastAny())
        {
            var updatedNotifications = existingNotifications
                .Where(x => notificationIdsToRemove.Contains(x.Id)).ToList();
            // Each event that lost a reminder gets a customization for this user with
            // UpdateDefaultNotifications set to false.
            var eventIdsToResetCustomization = updatedNotifications.Select(n => n.EventId).Distinct().ToList();
            foreach (var eventId in eventIdsToResetCustomization)
            {
                _eventRepository.SaveCustomization(new EventCustomization
                {
                    UpdateDefaultNotifications = false,
                    UserId = request.User.Id,
                    EventId = eventId
                }, null);
            }

            DeleteNotifications(updatedNotifications);
        }

        // Normalization of "at start" reminders, triggered by any entry with a zero interval and
        // no all-day interval. Every zero-interval bell entry is collapsed into one fresh entry,
        // and every zero-interval mail entry likewise. Each fresh entry keeps the first removed
        // entry's Order. For example, [Bell 0 (Order 1), Bell 0 (Order 3), Mail 15] becomes [Mail
        // 15, new Bell 0 with Order 1], which sorts back to Bell first.
        if (request.Notifications.Any(x => x.IntervalCount == 0 && x.AllDayInterval == null))
        {
            var order = request.Notifications
                .FirstOrDefault(x => x.Type == UserEventNotificationType.Bell && x.IntervalCount == 0)
                ?.Order;
            var removedBellCount = request.Notifications.RemoveAll(x => x.Type == UserEventNotificationType.Bell
                                                                        && x.IntervalCount == 0);
            // Taken after the bell entries are removed. The replacements count as template-sourced
            // unless some remaining entry is user-sourced.
            var source = !request.Notifications.FastAny(model => model.Source == UserEventNotificationSource.User)
                ? UserEventNotificationSource.CalendarSettingsTemplate
                : UserEventNotificationSource.User;
            if (removedBellCount > 0)
            {
                // The replacement has Id 0, so the loop below creates it rather than updating a
                // stored row.
                request.Notifications.Add(new UserEventNotificationModel
                {
                    Type = UserEventNotificationType.Bell,
                    IntervalType = UserEventNotificationIntervalType.Minutes,
                    IntervalCount = 0,
                    Source = source,
                    Order = order ?? request.Notifications.Count
                });
            }

            order = request.Notifications
                .FirstOrDefault(x => x.Type == UserEventNotificationType.Mail && x.IntervalCount == 0)
                ?.Order;
            if (request.Notifications.RemoveAll(x => x.Type == UserEventNotificationType.Mail
                                                     && x.IntervalCount == 0) > 0)
            {
                request.Notifications.Add(new UserEventNotificationModel
                {
                    Type = UserEventNotificationType.Mail,
                    IntervalType = UserEventNotificationIntervalType.Minutes,
                    IntervalCount = 0,
                    Source = source,
                    Order = order ?? request.Notifications.Count
                });
            }

            // Sorted so that the index-based Order renumbering below keeps the intended sequence.
            request.Notifications = request.Notifications.OrderBy(x => x.Order).ToList();
        }

        for (var i = 0; i < request.Notifications.Count; i++)
        {
            {
                var eventNotificationModel = request.Notifications[i];
                // Order is rewritten as the position in the list, so orders 2, 5 and 9 become 0, 1
                // and 2.
                eventNotificationModel.Order = i;
                if (eventNotificationModel.Id != 0)
                {
                    var updated =
                        existingNotifications.FirstOrDefault(n => n.Id == eventNotificationModel.Id);
                    // An id that is not among this user's stored reminders is skipped without
                    // error.
                    if (updated != null)
                    {
                        // notChanged is true when the stored reminder's model differs from the
                        // request. It must be computed before ApplyTo overwrites updated.
                        var notChanged = !updated.ToModel().Equals(eventNotificationModel);
                        eventNotificationModel.ApplyTo(updated);
                        CalculateNotificationTime(updated, request.Event);
                        // Only a future send time resets the reminder to Pending. A past time
                        // keeps the old status.
                        if (updated.NotifyAt >= DateTime.UtcNow)
                            updated.Status = UserEventNotificationStatus.Pending;
                        if (notChanged)
                        {
                            // An edited reminder becomes user-sourced, and a customization is
                            // saved for the owner on the event.
                            updated.Source = UserEventNotificationSource.User;
                            _eventRepository.SaveCustomization(new EventCustomization
                            {
                                UserId = updated.OwnerId,
                                EventId = updated.EventId
                            }, null);
                        }

                        _userEventNotificationsRepository.Update(updated, null);
                    }
                }
                else
                {
                    Create(eventNotificationModel, request.Event, request.User, eventNotificationModel.Source);
                }
            }
        }

        // Calendar principals with View access or higher are the users whose reminders follow this
        // event.
        var accessRights = _accessRightsRepository.Get(EntityTypes.Calendar, request.Event.CalendarId)
            .Where(ar => ar.Type >= AccessType.View).ToList();
        var users = new List<User>();
        if (accessRights.FastAny())
        {
            var accessIds = accessRights.Select(right => right.PrincipalId).ToList();
            users = _userService.GetByIds(accessIds, false);
        }

        // Contact participants count only when their contact record is linked to a user id.
        var contacts = _eventRepository.GetParticipants(request.Event.Id)
            .Where(p => p.EntityType == EntityTypes.Contact).Select(p => p.EntityId).ToList();
        var contactsModels = _contactRepository.Get(contacts);
        var contactsUsers = contactsModels.Count == 0
            ? []
            : _userService.GetByIds(contactsModels.Where(c => c.UserId != null).Select(c => c.UserId!.Value).ToList(), false);
        users.AddRange(contactsUsers);
        // The requesting user is handled above, so they are dropped here. Users who are both
        // principals and contacts are de-duplicated.
        users.Remove(u => u.Id == request.User.Id);
        users = users.DistinctBy(user => user.Id).ToList();

        // On an existing event, every other owner's reminders are recomputed against the new event
        // data and saved. Otherwise each listed user gets reminders from the calendar defaults; on
        // an existing event with no other users this loop is empty.
        if (!bIsNewEvent && users.FastAny())
        {
            var notifications = _userEventNotificationsRepository.GetByEvent([request.Event.Id], true);
            foreach (var notification in notifications)
            {
                if (notification.OwnerId == request.User.Id)
                    continue;
                CalculateNotificationTime(notification, request.Event);
                if (notification.NotifyAt >= DateTime.UtcNow)
                    notification.Status = UserEventNotificationStatus.Pending;
                _userEventNotificationsRepository.Update(notification, null);
            }
        }
        else
        {
            foreach (var user in users)
            {
                CreateFromSettings(user, request.Event);
            }
        }
    }

    public void DeleteNotifications(List<UserEventNotification> notifications)
    {
        if (!notifications.FastAny())
        {
            return;
        }

        var notificationIds = notifications.Select(x => x.Id).ToList();
        // Linked mail tasks are only marked Deleted, while linked bell notifications are deleted.
        // The reminder rows themselves are removed last.
        var mailNotificationIds = notifications.Where(x => x.MailNotificationId != null)
            .Select(x => (long)x.MailNotificationId!).ToList();
        if (mailNotificationIds.Count > 0)
        {
            _eventNotificationRepository.UpdateStatuses(mailNotificationIds, EventNotificationStatus.Deleted);
        }

        var bellNotificationIds = notifications.Where(x => x.BellNotificationId != null)
            .Select(x => (long)x.BellNotificationId!).ToList();
        if (bellNotificationIds.Count > 0)
        {
            _notificationRepository.Delete(bellNotificationIds);
        }

        _userEventNotificationsRepository.DeleteById(notificationIds);
    }

    private void DeleteByEvent(List<long> eventsIds)
    {
        _userEventNotificationsRepository.DeleteByEvents(eventsIds, null);
    }

    public bool UpdateRecurring(
        List<EventDataModel> events,
        UserEventNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);

        // Only a list whose first event carries a recurrence is handled. A false result leaves the
        // notification unchanged.
        if (events.FirstOrDefault()?.Recurring == null)
            return false;

        var upcomingEvent = UserEventNotificationOccurrences.FindNext(events, notification);
        if (upcomingEvent == null)
            return false;

        // The send time is taken from the next occurrence found for this notification, and the
        // reminder is set to Pending again.
        notification.NotifyAt = UserEventNotificationOccurrences.GetNotifyAt(
            notification,
            upcomingEvent.StartDate!.Value,
            upcomingEvent.IsAllDay ?? false);
        notification.Status = UserEventNotificationStatus.Pending;
        _userEventNotificationsRepository.Update(notification);

        return true;
    }

    public void CreateFromSettings(
        User user,
        EventDetail eventModel
    )
    {
        ArgumentNullException.ThrowIfNull(eventModel);
        ArgumentNullException.ThrowIfNull(user);
        // The calendar is looked up among those visible to the user. Without it, or without
        // default templates, nothing is created.
        var calendar = _calendarService.GetCalendars(user).FirstOrDefault(c => c.Id == eventModel.CalendarId);
        if (calendar?.SettingsContainer == null
            || !calendar.SettingsContainer.DefaultEventNotifications.FastAny())
        {
            return;
        }

        var isAllDay = eventModel.IsAllDay ?? false;

        foreach (var notificationTemplate in calendar.SettingsContainer.DefaultEventNotifications)
        {
            // Templates with an AllDayInterval apply only to all-day events, and the others only
            // to timed events. A 15-minute template is therefore skipped for an all-day event.
            var isNotificationTemplateId = notificationTemplate.AllDayInterval != null;
            if (isAllDay == isNotificationTemplateId)
            {
                Create(notificationTemplate, eventModel, user,
                    UserEventNotificationSource.CalendarSettingsTemplate);
            }
        }
    }

    public void CopyFromEvent(
        EventDetail from,
        EventDetail to,
        User user)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(user);

        // Each copy is saved as a new row: its Id is reset to 0 and it keeps the source reminder's
        // Source.
        var notifications = _userEventNotificationsRepository.GetByEvent([from.Id], user.Id, true);
        foreach (var notification in notifications)
        {
            CalculateNotificationTime(notification, to);
            notification.Id = 0;
            Create(notification.ToModel(), to, user, notification.Source);
        }
    }

    public void UpdateFromCalendarSettings(User user,
        List<UserEventNotification> calendarNotificationsIds, EventDetailShortInfo eventInfo)
    {
        ArgumentNullException.ThrowIfNull(eventInfo);

        // The given reminders are replaced with a fresh set built from the calendar's current
        // defaults.
        DeleteNotifications(calendarNotificationsIds);
        CreateFromSettings(user, eventInfo.ToEventDetail());
    }

    private void Create(
        UserEventNotificationModel notificationModel,
        EventDetail e,
        User user,
        UserEventNotificationSource source = UserEventNotificationSource.User
    )
    {
        var notification = notificationModel.ToUserEventNotification();
        notification.EventId = e.Id;
        notification.OwnerId = user.Id;
        notification.Status = UserEventNotificationStatus.Pending;
        notification.Source = source;
        CalculateNotificationTime(notification, e);

        // Any reminder that does not exactly match one of the calendar's current templates marks
        // the event as customized for this user.
        if (DoNeedRemoveEventFromTemplateUpdate(e.CalendarId, notificationModel, user))
        {
            _eventRepository.SaveCustomization(new EventCustomization
            {
                EventId = notification.EventId,
                UserId = user.Id,
                UpdateDefaultNotifications = false
            }, null);
        }

        _userEventNotificationsRepository.Save([notification]);
    }

    private void Update(
        UserEventNotificationModel notificationModel,
        UserEventNotification originalNotification
    )
    {
        notificationModel.ApplyTo(originalNotification);

        _userEventNotificationsRepository.Update(originalNotification);
    }

    private DateTime CalculateNotificationTime(
        UserEventNotification notification,
        EventDetail e
    )
    {
        var notificationTime = GetNotificationTime(notification, e);
        // Only mail reminders of recurring events whose computed time is already past are moved
        // forward. If no future occurrence is found, the past time is kept.
        if (notificationTime < DateTime.UtcNow && notification.Type == UserEventNotificationType.Mail
                                               && e.Recurring != null
                                               && e.Type != EventRecurringType.None)
        {
            notificationTime = FindUpcomingNotificationTime(notification, e) ?? notificationTime;
        }

        notification.NotifyAt = notificationTime;
        return notificationTime;
    }

    /// <summary>
    ///     Find the upcoming time of the notification, using recurrence pattern.
    ///     Used for when the event date has already passed, and there is a need to determine the next notification set time
    /// </summary>
    private DateTime? FindUpcomingNotificationTime(UserEventNotification notification, EventDetail e)
    {
        var currentTime = DateTime.UtcNow;
        // The event's time zone, when set, is passed to the recurrence iterator to generate
        // occurrence dates.
        var timeZone = e.TimeZoneId == null ? null : _calendarService.GetTimeZonesById((long)e.TimeZoneId);
        var timeSpan = notification.IntervalType.ToTimeSpan(notification.IntervalCount);
        // The window is widened by the reminder's interval, because the send time comes before the
        // occurrence. With a one-day reminder the search covers now minus 2 days to now plus 1501
        // days.
        var occurrencesDates = RecurrenceIterator.GenerateDateList(
            e,
            timeZone,
            currentTime.AddDays(-RecurrenceLookbehindDays),
            currentTime.Add(timeSpan).AddDays(RecurrenceLookaheadDays));

        foreach (var startDateUtc in occurrencesDates)
        {
            var notifyAt = UserEventNotificationOccurrences.GetNotifyAt(
                notification,
                startDateUtc,
                e.IsAllDay ?? false);
            // The first occurrence in the generated order whose send time is not in the past wins.
            if (notifyAt >= currentTime)
                return notifyAt;
        }

        return null;
    }

    private static DateTime GetNotificationTime(UserEventNotification notification, EventDetail e)
    {
        // A missing event is reported to the caller as a BadRequest API error.
        if (e == null)
            throw new ApiException(ApiStatusCode.BadRequest, "Event with not found");

        return UserEventNotificationOccurrences.GetNotifyAt(notification, e.StartDate, e.IsAllDay ?? false);
    }

    private bool DoNeedRemoveEventFromTemplateUpdate(long calendarId,
        UserEventNotificationModel notificationModel, User user)
    {
        // Only a template-sourced model can avoid the customization: it needs the calendar to have
        // templates, and one of them must equal the model.
        if (notificationModel.Source != UserEventNotificationSource.CalendarSettingsTemplate)
            return true;

        var templates = _calendarService.GetCalendars(user)
            .FirstOrDefault(c => c.Id == calendarId)?.SettingsContainer
            ?.DefaultEventNotifications;
        if (templates == null || templates.Count == 0)
            return true;

        if (templates.FastAny(model => model.Equals(notificationModel)))
            return false;
        return true;
    }
}
