/*
 * Manages per-user event reminders and dispatches them. Notify reads the ongoing reminders and
 * sorts them in parallel: expired ones are stopped, email ones get a mail record, and bell ones
 * are published to the bus. Process reconciles the reminders a user requests for an event with
 * those stored, deleting, rewriting or creating them. It then recomputes, or seeds from calendar
 * defaults, the reminders of the other users who see the event. Every creation path goes through
 * Create, which derives NotifyAt from the event start. Deletions revoke the linked mail records
 * and bell notifications before the reminder rows are removed.
 */
using System.Collections.Concurrent;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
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
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Notifications.Entities;
using Storage.Server.Services.Users;
using EventNotification = Storage.Server.Dal.Notifications.EventNotification;

namespace Storage.Server.Services.Impl.Notifications
{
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

        public UserEventNotificationsService(IUserEventNotificationsRepository userEventNotificationsRepository, ISingleRmqBus singleRmqBus, IUserService userService, ICalendarService calendarService, ISessionProvider sessionProvider, IEventRepository eventRepository, IEventNotificationRepository eventNotificationRepository, INotificationRepository notificationRepository, IUserAccessRightsRepository accessRightsRepository, IContactRepository contactRepository)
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
        }

        /// <summary>
        /// Opens one session for the read and the status writes. The classification runs on up to
        /// 10 threads, which is why the collectors below are concurrent collections.
        /// </summary>
        public void Notify()
        {
            using (var session = _sessionProvider.Get())
            {
                var ongoing = _userEventNotificationsRepository.Ongoing(session);

                // Each bag is filled from worker threads and drained only after Parallel.ForEach
                // returns, so no lock is needed.
                var mailNotifications = new ConcurrentBag<UserEventNotification>();
                var bellNotifications = new ConcurrentBag<UserEventNotification>();
                var markAsCompleted = new ConcurrentBag<long>();
                var updateStatus = new ConcurrentBag<long>();

                // User cache shared by all workers, so several email reminders with the same owner
                // look that user up once per sweep in most cases.
                var users = new ConcurrentDictionary<long, User>();
                Parallel.ForEach(ongoing, new ParallelOptions { MaxDegreeOfParallelism = 10 }, notification =>
                {
                    // A reminder whose time has already passed is not sent. It is collected here
                    // and set to Stopped at the end.
                    if (notification.NotifyAt < DateTime.UtcNow)
                    {
                        markAsCompleted.Add(notification.Id);
                        return;
                    }

                    switch (notification.Type)
                    {
                        case UserEventNotificationType.Email:

                            // A null result means the owner was not found. The break below still
                            // reaches the status lines after the switch, so such a reminder is
                            // marked Processed with no MailNotificationId.
                            var eventNotification = ProcessMailNotification(notification, users);
                            if (eventNotification == null)
                            {
                                break;
                            }

                            notification.MailNotificationId = eventNotification.Id;
                            mailNotifications.Add(notification);
                            break;

                        case UserEventNotificationType.Bell:
                            bellNotifications.Add(notification);
                            break;

                        // Unknown types return before the status change, so they stay in their
                        // current status and are read again on the next call.
                        default:
                            return;
                    }
                    // The status set here on the object is persisted by the full Update of mail
                    // reminders and by the bulk UpdateStatus over every collected id.
                    notification.Status = UserEventNotificationStatus.Processed;
                    updateStatus.Add(notification.Id);
                });

                // Full updates are needed for mail reminders so that the MailNotificationId
                // assigned above is saved.
                foreach (var notification in mailNotifications)
                {
                    _userEventNotificationsRepository.Update(notification, session);
                }
                _userEventNotificationsRepository.UpdateStatus(updateStatus.ToList(), UserEventNotificationStatus.Processed, session);

                if (bellNotifications.FastAny())
                {
                    // Bell reminders are sent in messages of at most 20. For example, 45 reminders
                    // produce messages of 20, 20 and 5.
                    bellNotifications.Batch(20, x =>
                    {
                        _singleRmqBus.Publish(new SendNotificationToBellMessage
                        {
                            Notifications = x.ToList()
                        });
                    });
                }

                if (markAsCompleted.FastAny())
                {
                    // This call passes null as the session argument, not the session opened above.
                    _userEventNotificationsRepository.UpdateStatus(markAsCompleted.ToList(), UserEventNotificationStatus.Stopped, null);
                }
            }
        }

        /// <summary>
        /// Resolves the reminder owner, first from the shared cache and then from the user service.
        /// It then saves one EventNotification keyed to this reminder and returns the saved record,
        /// whose Id becomes the reminder's MailNotificationId.
        /// </summary>
        private EventNotification ProcessMailNotification(UserEventNotification notification, ConcurrentDictionary<long, User> users)
        {
            if (!users.TryGetValue(notification.OwnerId, out var user))
            {
                user = _userService.GetByIds(new List<long> { notification.OwnerId })
                    .FirstOrDefault();

                if (user == null)
                {
                    return null;
                }

                // If another thread cached the same user first, the update delegate keeps the
                // existing entry.
                users.AddOrUpdate(user.Id, user, (_, u) => u);
            }

            const string key = "Email.Variable";
            const EntityTypes entityType = EntityTypes.UserEventNotification;
            return _eventNotificationRepository
                .Save(new List<EventNotification>
                {
                    new()
                    {
                        EntityType = entityType,
                        EntityId = notification.Id,
                        Key = key,
                        Date = notification.NotifyAt,
                        Hash = DiffEntitiesExtensions.GetEntityHash(notification.Id, entityType, key)
                    }
                })
                .First();
        }

        /// <summary>
        /// For a new event there is nothing stored to compare against, so the lookup is skipped and
        /// every requested reminder is created.
        /// </summary>
        public void Process(SaveUserEventNotificationsRequest request, ISessionContext dbContext, bool bIsNewEvent = false)
        {
            var eventNotifications = !bIsNewEvent ? _userEventNotificationsRepository.GetByEvent(new List<long> { request.Event.Id },
                request.User.Id, true, dbContext) : new List<UserEventNotification>();

            // A null list is treated as "no reminders", so every stored reminder for this user and
            // event is removed below.
            request.Notifications = request.Notifications ?? new List<UserEventNotificationModel>();

            // Stored ids missing from the request are deleted. Requested items with Id 0 are new
            // and never match a stored id.
            var notificationIdsToRemove = eventNotifications.Select(n => n.Id).Except(request.Notifications.Select(e => e.Id)).ToList();
            if (notificationIdsToRemove.FastAny())
            {
                var notificationsToRemove = eventNotifications.Where(x => notificationIdsToRemove.Contains(x.Id)).ToList();
                var eventIdsToRemove = notificationsToRemove.Select(n => n.EventId).Distinct().ToList();
                foreach (var eventId in eventIdsToRemove)
                {
                    // Removing a reminder records a customization with UpdateDefaultNotifications
                    // set to false for that user and event.
                    _eventRepository.SaveCustomization(new EventCustomization
                    {
                        UpdateDefaultNotifications = false,
                        UserId = request.User.Id,
                        EventId = eventId
                    });
                }
                DeleteNotifications(notificationsToRemove);
            }

            // When some reminder fires exactly at the event start, duplicate "at start" bell and
            // email entries collapse to one of each. Each replacement keeps the Order of the first
            // entry it replaces, or goes to the end. For example, bell entries with orders 1 and 3
            // become one bell entry with order 1.
            if (request.Notifications.Any(x => x.IntervalCount == 0 && !x.AllDayInterval.HasValue))
            {
                int? bellNotificationOrder = request.Notifications.FirstOrDefault(x => x.Type == UserEventNotificationType.Bell && x.IntervalCount == 0)?.Order;
                // This removal matches any bell entry with IntervalCount 0, whatever its
                // AllDayInterval. The replacement sets no Id, so it is handled by Create in the
                // loop below.
                var count = request.Notifications.RemoveAll(x => x.Type == UserEventNotificationType.Bell && x.IntervalCount == 0);
                // The replacements count as coming from default settings only when no remaining
                // entry has the EventChanged source.
                var fromDefaultSettings = !request.Notifications.FastAny(model => model.Source == UserEventNotificationSource.EventChanged);
                if (count > 0)
                    request.Notifications.Add(new UserEventNotificationModel()
                    {
                        Type = UserEventNotificationType.Bell,
                        IntervalType = UserEventNotificationIntervalType.Minute,
                        IntervalCount = 0,
                        Source = fromDefaultSettings
                            ? UserEventNotificationSource.DefaultSettings
                            : UserEventNotificationSource.EventChanged,
                        Order = bellNotificationOrder ?? request.Notifications.Count
                    });
                var emailNotificationOrder = request.Notifications.FirstOrDefault(x => x.Type == UserEventNotificationType.Email && x.IntervalCount == 0)?.Order;
                if (request.Notifications.RemoveAll(x => x.Type == UserEventNotificationType.Email && x.IntervalCount == 0) > 0)
                    request.Notifications.Add(new UserEventNotificationModel()
                    {
                        Type = UserEventNotificationType.Email,
                        IntervalType = UserEventNotificationIntervalType.Minute,
                        IntervalCount = 0,
                        Source = fromDefaultSettings
                            ? UserEventNotificationSource.DefaultSettings
                            : UserEventNotificationSource.EventChanged,
                        Order = emailNotificationOrder ?? request.Notifications.Count
                    });
                // Re-sorting by Order puts the appended replacements back at their original
                // positions before renumbering.
                request.Notifications = request.Notifications.OrderBy(x => x.Order).ToList();
            }

            for (var i = 0; i < request.Notifications.Count; ++i)
            {
                var notification = request.Notifications[i];
                // Orders are renumbered to 0..n-1 in list order, which closes any gaps left by
                // removals.
                notification.Order = i;
                if (notification.Id != 0)
                {
                    // An Id that does not belong to this user's stored reminders for the event
                    // matches nothing and is skipped.
                    var originalNotification = eventNotifications.FirstOrDefault(n => n.Id == notification.Id);
                    if (originalNotification != null)
                    {
                        // The comparison is made before ApplyTo overwrites the stored entity, so
                        // it reflects the user's edit.
                        var hasChanges = !originalNotification.ToModel().Equals(notification);
                        notification.ApplyTo(originalNotification);
                        CalculateNotificationTime(originalNotification, request.Event);
                        // Only a reminder whose new time is still ahead is reset to New. One
                        // already past keeps its current status.
                        if (originalNotification.NotifyAt >= DateTime.UtcNow)
                        {
                            originalNotification.Status = UserEventNotificationStatus.New;
                        }

                        // An edited reminder no longer counts as a calendar default, so its source
                        // becomes EventChanged and a customization is saved for the owner and
                        // event.
                        if (hasChanges)
                        {
                            originalNotification.Source = UserEventNotificationSource.EventChanged;
                            _eventRepository.SaveCustomization(new EventCustomization
                            {
                                UserId = originalNotification.OwnerId,
                                EventId = originalNotification.EventId
                            });
                        }

                        _userEventNotificationsRepository.Update(originalNotification);
                    }
                }
                else
                {
                    Create(notification, request.Event, request.User, notification.Source);
                }
            }

            // Calendar principals whose access-right Type is not negative are treated as other
            // users who see the event.
            var accessRights = _accessRightsRepository
                .Get(EntityTypes.Calendar, request.Event.CalendarId)
                .Where(ar => ar.Type >= 0)
                .ToList();
            var usersToProcess = new List<User>();
            if (accessRights.FastAny())
            {
                var anotherUsersIds = accessRights.Select(right => right.PrincipalId).ToList();
                usersToProcess = _userService.GetByIds(anotherUsersIds);
            }

            // Contact participants count only if they are linked to a user account. The account is
            // resolved through its contact's UserId.
            var contactsIds = _eventRepository.GetParticipants(request.Event.Id)
                .Where(p => p.EntityType == EntityTypes.Contact)
                .Select(p => p.EntityId)
                .ToList();

            var contacts = _contactRepository.Get(contactsIds);
            var contactUsers = contacts.Count == 0
             ? new List<User>()
             : _userService.GetByIds(contacts.Where(c => c.UserId.HasValue)
                   .Select(c => c.UserId.Value)
                   .ToList());
            usersToProcess.AddRange(contactUsers);
            // The requesting user's reminders were handled above, so that user is dropped and
            // duplicates from both sources are merged by Id.
            usersToProcess.Remove(user => user.Id == request.User.Id);
            usersToProcess = usersToProcess.DistinctBy(user => user.Id).ToList();
            // For an existing event, the other users' stored reminders are recomputed against the
            // possibly moved start time. For a new event, or when no other users were found, each
            // collected user gets their calendar defaults. The recompute reads every stored
            // reminder of the event, not only those of the users collected here.
            if (!bIsNewEvent && usersToProcess.FastAny())
            {
                var anotherUserNotifications =
                    _userEventNotificationsRepository.GetByEvent(new List<long> { request.Event.Id }, true);
                foreach (var anotherUserNotification in anotherUserNotifications)
                {
                    if (anotherUserNotification.OwnerId == request.User.Id)
                        continue;
                    CalculateNotificationTime(anotherUserNotification, request.Event);

                    if (anotherUserNotification.NotifyAt >= DateTime.UtcNow)
                    {
                        anotherUserNotification.Status = UserEventNotificationStatus.New;
                    }
                    _userEventNotificationsRepository.Update(anotherUserNotification);
                }
            }
            else
            {
                foreach (var userWithSettings in usersToProcess)
                {
                    CreateFromSettings(userWithSettings, request.Event);
                }
            }
        }

        /// <summary>
        /// Returns at once for an empty list. Otherwise it revokes the linked mail records and
        /// deletes the linked bell notifications, then deletes the reminder rows themselves.
        /// </summary>
        public void DeleteNotifications(List<UserEventNotification> notifications)
        {
            if (!notifications.FastAny())
            {
                return;
            }

            var notificationIds = notifications.Select(x => x.Id).ToList();
            var mailNotificationIds = notifications.Where(x => x.MailNotificationId.HasValue).Select(x => x.MailNotificationId.Value).ToList();
            if (mailNotificationIds.Count > 0)
            {
                _eventNotificationRepository.UpdateStatuses(mailNotificationIds, EventNotificationStatus.Revoked);
            }
            var bellNotificationIds = notifications.Where(x => x.BellNotificationId.HasValue).Select(x => x.BellNotificationId.Value).ToList();
            if (bellNotificationIds.Count > 0)
            {
                _notificationRepository.Delete(bellNotificationIds);
            }
            _userEventNotificationsRepository.DeleteById(notificationIds);
        }

        private void DeleteByEvent(List<long> eventsIds)
        {
            _userEventNotificationsRepository.DeleteByEvents(eventsIds);
        }

        /// <summary>
        /// Moves a reminder on to the next occurrence of a recurring event and returns whether it
        /// was moved. Occurrences are searched in list order, and the first entry decides whether
        /// the series counts as recurring.
        /// </summary>
        public bool UpdateRecurring(List<EventDataModel> events, UserEventNotification notification)
        {
            ArgumentNullException.ThrowIfNull(notification, nameof(notification));

            var recurring = events.FirstOrDefault()?.Recurring;
            if (recurring == null)
            {
                return false;
            }

            if (notification.AllDayInterval == null)
            {
                // The current occurrence start is rebuilt from the reminder time. For example,
                // NotifyAt 09:45 with a 15-minute interval gives 10:00. The next occurrence must
                // start after 11:00, and if it starts at 10:00 on the next day, NotifyAt becomes
                // 09:45 on that day.
                var eventTime = notification.NotifyAt + notification.IntervalType.ToTimeSpan(notification.IntervalCount);
                var e = events.FirstOrDefault(e => e.StartDate > eventTime.AddHours(1));
                if (e != null)
                {
                    notification.NotifyAt = e.StartDate.Value - notification.IntervalType.ToTimeSpan(notification.IntervalCount);
                    notification.Status = UserEventNotificationStatus.New;
                    _userEventNotificationsRepository.Update(notification);
                    return true;
                }
            }
            else
            {
                // For all-day reminders the occurrence day is rebuilt from NotifyAt minus the
                // time-of-day offset. For example, NotifyAt D 09:00 with a 9-hour offset and a
                // 1-day interval gives day D+1. An occurrence starting on D+3 (after D+1 12:00)
                // then moves NotifyAt to D+2 09:00.
                var fullDayEvent = (notification.NotifyAt - notification.AllDayInterval.Value).Date + notification.IntervalType.ToTimeSpan(notification.IntervalCount);
                var e = events.FirstOrDefault(e => e.StartDate > fullDayEvent.AddHours(12));
                if (e != null)
                {
                    notification.NotifyAt = (e.StartDate.Value.Date - notification.IntervalType.ToTimeSpan(notification.IntervalCount)).Date +
                                            notification.AllDayInterval.Value;
                    notification.Status = UserEventNotificationStatus.New;
                    _userEventNotificationsRepository.Update(notification);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates reminders from the default notifications of the user's own view of the event's
        /// calendar. It returns without change if that calendar is not found or has no defaults.
        /// </summary>
        public void CreateFromSettings(User user, EventDetail eventModel)
        {
            ArgumentNullException.ThrowIfNull(eventModel, nameof(eventModel));
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var calendar = _calendarService.GetCalendars(user).FirstOrDefault(c => c.Id == eventModel.CalendarId);
            if (calendar?.SettingsContainer == null || !calendar.SettingsContainer.DefaultEventNotifications.FastAny())
            {
                return;
            }

            var isAllDay = eventModel.IsAllDay.GetValueOrDefault();
            foreach (var notificationModel in calendar.SettingsContainer.DefaultEventNotifications)
            {
                // Defaults with an AllDayInterval apply only to all-day events, and the others
                // only to timed events. A null IsAllDay counts as a timed event.
                var eventDay = notificationModel.AllDayInterval.HasValue;
                if (isAllDay != eventDay)
                {
                    continue;
                }

                Create(notificationModel, eventModel, user, UserEventNotificationSource.DefaultSettings);
            }
        }

        public void CopyFromEvent(EventDetail from, EventDetail to, User user)
        {
            ArgumentNullException.ThrowIfNull(from, nameof(from));
            ArgumentNullException.ThrowIfNull(to, nameof(to));
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            // Reads the source event's stored reminders for this user. Each one is reset to Id 0
            // and saved as a new reminder on the target event.
            var existNotifications = _userEventNotificationsRepository.GetByEvent(new List<long>() { from.Id }, user.Id, true);
            foreach (var notification in existNotifications)
            {
                CalculateNotificationTime(notification, to);
                notification.Id = 0;
                Create(notification.ToModel(), to, user, notification.Source);
            }
        }

        /// <summary>
        /// Replaces the given reminders with the calendar's current defaults. Deletion runs first,
        /// so the new defaults are not removed with the old ones.
        /// </summary>
        public void UpdateFromCalendarSettings(
            User user,
            List<UserEventNotification> calendarNotificationsIds,
            EventDetailShortInfo eventInfo)
        {
            ArgumentNullException.ThrowIfNull(eventInfo, nameof(eventInfo));

            DeleteNotifications(calendarNotificationsIds);
            CreateFromSettings(user, eventInfo.ToEventDetail());
        }

        /// <summary>
        /// The source argument overrides the model's own Source on the stored entity. The
        /// customization check, however, still reads the model's Source.
        /// </summary>
        private void Create(UserEventNotificationModel notificationModel, EventDetail e, User user, UserEventNotificationSource source = UserEventNotificationSource.EventChanged)
        {
            var notification = notificationModel.ToUserEventNotification();
            notification.EventId = e.Id;
            notification.OwnerId = user.Id;
            notification.Status = UserEventNotificationStatus.New;
            notification.Source = source;

            CalculateNotificationTime(notification, e);

            // A reminder that is not an unchanged calendar default records a customization with
            // UpdateDefaultNotifications set to false for this user and event.
            if (DoNeedRemoveEventFromTemplateUpdate(e.CalendarId, notificationModel, user))
            {
                _eventRepository.SaveCustomization(new EventCustomization
                {
                    EventId = notification.EventId,
                    UserId = user.Id,
                    UpdateDefaultNotifications = false
                });
            }

            _userEventNotificationsRepository.Save(new List<UserEventNotification>{notification});
        }

        private void Update(UserEventNotificationModel notificationModel, UserEventNotification originalNotification)
        {
            notificationModel.ApplyTo(originalNotification);
            _userEventNotificationsRepository.Update(originalNotification);
        }

        /// <summary>
        /// Writes the computed time into the reminder and also returns it.
        /// </summary>
        private static DateTime CalculateNotificationTime(UserEventNotification notification, EventDetail e)
        {
            DateTime time = GetNotificationTime(notification, e);
            notification.NotifyAt = time;
            return time;
        }

        private static DateTime GetNotificationTime(UserEventNotification notification, EventDetail e)
            => GetNotificationTime(notification.IntervalType, notification.IntervalCount, notification.AllDayInterval, e);

        /// <summary>
        /// For a timed event the reminder fires at the start minus the interval. For example, a
        /// 10:00 start with 15 minutes gives 09:45. For an all-day event with an offset it fires at
        /// the day of (start minus interval) plus the offset. For example, a start on day D with a
        /// 1-day interval and a 09:00 offset gives D-1 09:00. An offset on a timed event is
        /// ignored.
        /// </summary>
        private static DateTime GetNotificationTime(
            UserEventNotificationIntervalType intervalType,
            int intervalCount,
            TimeSpan? allDayInterval,
            EventDetail e)
        {
            // A missing event is reported to the caller as a BadRequest ApiException.
            if (e == null)
            {
                throw new ApiException(Consts.ApiStatusCode.BadRequest, "Event with not found");
            }

            return allDayInterval.HasValue && (e.IsAllDay ?? false)
                ? (e.StartDate.Date - intervalType.ToTimeSpan(intervalCount)).Date + allDayInterval.Value
                : e.StartDate - intervalType.ToTimeSpan(intervalCount);
        }

        /// <summary>
        /// Returns false only when the model is sourced from default settings and equals one of the
        /// calendar's current defaults. Any other case, including a missing calendar or empty
        /// defaults, counts as a customization.
        /// </summary>
        private bool DoNeedRemoveEventFromTemplateUpdate(long calendarId, UserEventNotificationModel notificationModel, User user)
        {
            if (notificationModel.Source != UserEventNotificationSource.DefaultSettings) return true;
            var calendarSettings = _calendarService.GetCalendars(user).FirstOrDefault(c => c.Id == calendarId);
            var notificationModels = calendarSettings?.SettingsContainer?.DefaultEventNotifications;
            if (notificationModels == null || notificationModels.Count == 0) return true;
            return notificationModels.FastAny(model => model.Equals(notificationModel)) == false;
        }
    }
}
