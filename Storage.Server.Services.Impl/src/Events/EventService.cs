/*
 * Applies a change to one occurrence of a recurring event to the stored series. AddException loads
 * the event and checks that the caller owns it or has full rights on its calendar. It then checks
 * whether the organizer allows the change. If not, it saves only the caller's notification
 * settings. Otherwise it works on the master event of the series inside a modification session
 * opened for the event owner. Depending on the requested status, it cancels an occurrence,
 * shortens or deletes the series, moves it, splits off a new series, or detaches a single
 * occurrence as its own event.
 */
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Consts = Storage.Server.Common.Consts;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Impl.Emails;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Notifications.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Events {
    public sealed partial class EventService : IEventService {
        private const int DefaultSearchPastYears = 1;

        private const int DefaultSearchFutureYears = 1;

        private readonly IEventRepository _eventRepository;
        private readonly IDocumentService _documentService;
        private readonly ICalendarService _calendarService;
        private readonly IUserService _userService;
        private readonly IContactRepository _contactRepository;
        private readonly ICalendarRepository _calendarRepository;
        private readonly IScheduleRefreshEmailFolder _scheduleRefreshEmailFolder;
        private readonly IUserActionService _userActionService;
        private readonly IEventCategoryRepository _categoryRepository;
        private readonly ISecuritySettings _securitySettings;
        private readonly IAccessRightsService _accessRightsService;
        private readonly IEventAttendingRepository _attendingRepository;
        private readonly IEventExceptionRepository _eventExceptionRepository;
        private readonly IEventCounterProposalRepository _eventCounterProposalRepository;
        private readonly ILogger _logger;

        /// <summary>
        /// Supplies the database session that AddException opens once per call; the modification
        /// session is built on top of it.
        /// </summary>
        private readonly ISessionProvider _sessionProvider;
        private readonly IEventRecurringRepository _eventRecurringRepository;
        private readonly IUserEventNotificationsRepository _userEventNotificationsRepository;
        private readonly IUserEventNotificationsService _userEventNotificationsService;
        private readonly IEventAttendingRepository _eventAttendingRepository;
        private readonly IDirectoryService _directoryService;
        private readonly ISystemClock _clock;
        /// <summary>
        /// Sends update messages to participants after a series has been cut short on cancellation.
        /// </summary>
        private readonly ICalendarEventNotificationDispatcher _calendarEventNotificationDispatcher;
        private readonly IUserPositionsService _userPositionsService;
        private readonly IXssProtectionService _xssProtectionService;

        /// <summary>
        /// Every collaborator is injected and stored as given; the logger is the only one created
        /// here, from the factory.
        /// </summary>
        public EventService(IEventRepository eventRepository,
                            IDocumentService documentService,
                            ICalendarService calendarService,
                            IUserService userService,
                            IContactRepository contactRepository,
                            ICalendarRepository calendarRepository,
                            IScheduleRefreshEmailFolder scheduleRefreshEmailFolder,
                            IUserActionService userActionService,
                            IEventCategoryRepository categoryRepository,
                            ISecuritySettings securitySettings, IAccessRightsService accessRightsService,
                            IEventAttendingRepository attendingRepository, ILoggerFactory loggerFactory,
                            IEventExceptionRepository eventExceptionRepository, ISessionProvider sessionProvider,
                            IEventRecurringRepository eventRecurringRepository,
                            IUserEventNotificationsRepository userEventNotificationsRepository,
                            IUserEventNotificationsService userEventNotificationsService,
                            IEventAttendingRepository eventAttendingRepository,
                            IDirectoryService directoryService, ISystemClock clock,
                            IEventCounterProposalRepository eventCounterProposalRepository,
                            ICalendarEventNotificationDispatcher calendarEventNotificationDispatcher,
                            IUserPositionsService userPositionsService, IXssProtectionService xssProtectionService) {
            _logger = loggerFactory.CreateLogger<EventService>();
            _eventRepository = eventRepository;
            _documentService = documentService;
            _calendarService = calendarService;
            _userService = userService;
            _contactRepository = contactRepository;
            _calendarRepository = calendarRepository;
            _scheduleRefreshEmailFolder = scheduleRefreshEmailFolder;
            _userActionService = userActionService;
            _categoryRepository = categoryRepository;
            _securitySettings = securitySettings;
            _accessRightsService = accessRightsService;
            _attendingRepository = attendingRepository;
            _eventExceptionRepository = eventExceptionRepository;
            _sessionProvider = sessionProvider;
            _eventRecurringRepository = eventRecurringRepository;
            _userEventNotificationsRepository = userEventNotificationsRepository;
            _userEventNotificationsService = userEventNotificationsService;
            _eventAttendingRepository = eventAttendingRepository;
            _directoryService = directoryService;
            _clock = clock;
            _eventCounterProposalRepository = eventCounterProposalRepository;
            _calendarEventNotificationDispatcher = calendarEventNotificationDispatcher;
            _userPositionsService = userPositionsService;
            _xssProtectionService = xssProtectionService;
        }

        /// <summary>
        /// Returns the detached occurrence only when a confirmed or tentative change targets a
        /// single occurrence (EndDate set); every other path returns null. Throws ApiException with
        /// NotFound for a missing event, owner or recurrence rule, UserDoesNotHaveRights without
        /// full calendar access, and ValidateError when ToDate is missing for a confirmed or
        /// tentative change.
        /// </summary>
        public EventException AddException(EventExceptionModel data, User user) {
            ArgumentNullException.ThrowIfNull(data, nameof(data));
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            // Disposed when the method returns, after the modification session is disposed in the
            // finally block.
            using var session = _sessionProvider.Get();

            var originalEvent = _eventRepository.GetEvent(data.EventId, session);

            if (originalEvent == null) {
                throw new ApiException(Consts.ApiStatusCode.NotFound, $"Event {data.EventId} not found");
            }

            // The caller acts as owner unless the event belongs to someone else; in that case the
            // real owner is loaded, and the modification session is opened in that owner's name.
            var eventOwner = user;
            if (originalEvent.OwnerId != user.Id) {
                if (!_calendarService.HasRightsCalendar(originalEvent.CalendarId, user, AccessType.Full)) {
                    throw new ApiException(Consts.ApiStatusCode.UserDoesNotHaveRights,
                        $"User {user.Id} does not have rights for calendar {originalEvent.CalendarId}");
                }

                eventOwner = _userService.Get(originalEvent.OwnerId, true);
                if (eventOwner == null) {
                    throw new ApiException(Consts.ApiStatusCode.NotFound, $"Event owner {originalEvent.OwnerId} not found");
                }
            }

            // Check allow organizer
            var isShowNotification = false;
            // Zero when there is no organizer, which the attendee added below for a split or moved
            // occurrence then carries.
            var organizerUserId = originalEvent.OrganizerId.GetValueOrDefault();
            // Without an organizer the change always goes ahead. With one, it goes ahead only when
            // the organizer is the owner's own contact, or when this is a split occurrence whose
            // master does not list the owner's contact with less than full access.
            if (originalEvent.OrganizerId.HasValue) {

                // Checking whethe the organizer is calendar owner
                if (eventOwner.Contact.Id != organizerUserId) {
                    // We need to verify if this event exception is new then original event needs to be loaded.
                    if (originalEvent.OriginalId > 0) {
                        // Stored on the event so that the master is picked up below as the event
                        // the exception is applied to.
                        originalEvent.OriginalDetail = _eventRepository.GetEvent(originalEvent.OriginalId, session);
                        if (originalEvent.OriginalDetail != null) {
                            // Participants must be loaded before the owner's contact can be looked
                            // up among them.
                            LoadParticipants(originalEvent.OriginalDetail, session);
                            var organizerParticipant = originalEvent.OriginalDetail.Participants?.FirstOrDefault(m => m.EntityType == EntityTypes.Contact && m.EntityId == eventOwner.Contact.Id);
                            // A lifted comparison with null is false. So if the owner's contact is
                            // not among the master's participants, or the master cannot be loaded,
                            // the change is not blocked.
                            if (organizerParticipant?.AccessType < AccessType.Full) {
                                isShowNotification = true;
                            }
                        }
                    } else {
                        // Not allowed
                        isShowNotification = true;
                    }
                }
                else {
                    // Load participants users.
                    LoadParticipants(originalEvent, session);
                }
            }

            // Check allow organizer
            if (isShowNotification) {
                // Save notifications only and return.
                if (data.Event.Notifications != null) {
                    // Ids are zeroed before processing. This Process call passes no database
                    // context and true, unlike the calls made inside the modification session.
                    foreach (var itemUserEventsNotification in data.Event.Notifications) {
                        itemUserEventsNotification.Id = 0;
                    }
                    // Update notifications
                    _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest() {
                        Event = originalEvent,
                        Notifications = data.Event.Notifications,
                        User = user
                    }, null, true);
                }
                // Returns null without an error, so the caller sees the same result as for a
                // successful cancellation.
                return null;
            }

            // Snapshot of the event as loaded, before any change. It is the "before" state handed
            // to SendUpdate when a series is shortened.
            var oldEvent = originalEvent.Clone();
            var masterEvent = originalEvent.OriginalDetail ?? originalEvent;
            // Every branch below edits the series rule, so a master without one cannot take an
            // exception.
            if (masterEvent.Recurring == null) {
                throw new ApiException(Consts.ApiStatusCode.NotFound, $"Recurring not found for event {masterEvent.Id}");
            }

            originalEvent = masterEvent;
            // All writes for the exception go through this session, opened for the owner with the
            // Outlook channel; it is disposed in the finally block even when a branch throws.
            var modificationSession = CreateSession(session, NotifyChannels.Outlook, eventOwner, EventSourceType.None);
            try {
                var recurring = originalEvent.Recurring;

                // Start of the occurrence the request targets within the series; every branch
                // below cuts or replaces the series at this point.
                var dateToDelete = data.StartDate;

                // Statuses other than these four fall through to the final return null with
                // nothing changed.
                switch (data.Status) {
                    case EventStatus.Canceled:
                    case EventStatus.Rejected:
                        // delete from end => make exceptional from start until new start
                        if (data.EndDate != null) {
                            // For a bounded series, the code checks whether this cancellation
                            // covers the last remaining occurrence. Example: a daily series of
                            // three with exceptions already on its first two days; cancelling the
                            // third leaves no date uncovered, so the whole master is deleted
                            // instead of adding another exception.
                            if (recurring.EndDate != null || recurring.Count != null) {
                                var exceptions = _eventExceptionRepository.GetByRecurringIds(new List<long> {
                                    recurring.Id
                                }, session);

                                CalendarTimeZone eventTimeZone = null;
                                if (originalEvent.TimeZoneId != null)
                                    eventTimeZone = _calendarService.GetTimeZonesById(originalEvent.TimeZoneId.Value);

                                // A count-bounded series has no end date, so dates are generated
                                // up to MaxDate.
                                var datesInRecurrence = RecurrenceIterator.GenerateDateList(originalEvent, eventTimeZone,
                                    recurring.StartDate.Value, recurring.EndDate ?? RecurrenceIterator.MaxDate);
                                // Exceptions without a start date cannot match an occurrence and
                                // are ignored. The date being cancelled is added as if it were
                                // already an exception.
                                var exceptionsDates = exceptions.Where(m => m.StartDate != null)
                                    .Select(m => m.StartDate).ToList();
                                exceptionsDates.Add(dateToDelete.Value);

                                var hasNotProcessedEvents = false;
                                foreach (var dateInRecurrence in datesInRecurrence) {
                                    // Matching is by exact value, so an exception whose start
                                    // differs in time from the generated occurrence counts as
                                    // unprocessed.
                                    if (!exceptionsDates.Contains(dateInRecurrence)) {
                                        hasNotProcessedEvents = true;
                                        break;
                                    }
                                }

                                if (!hasNotProcessedEvents) {
                                    DeleteMasterEventInternal(originalEvent, null, modificationSession, true);
                                }
                                else {
                                    CreateException(originalEvent, dateToDelete.Value, EventStatus.Canceled, modificationSession);
                                }
                            }
                            else {
                                // A series without an end date or count always has later
                                // occurrences, so only this date becomes a cancelled exception.
                                CreateException(originalEvent, dateToDelete.Value, EventStatus.Canceled, modificationSession);
                            }
                        }
                        else if (recurring.StartDate.Value == dateToDelete.Value) {
                            // delete all
                            DeleteMasterEventInternal(originalEvent, null, modificationSession, true);
                        }
                        else {
                            // Recalculate count from zero to date
                            if (recurring.Count != null) {
                                CalendarTimeZone eventTimeZone = null;
                                if (originalEvent.TimeZoneId != null)
                                    eventTimeZone = _calendarService.GetTimeZonesById(originalEvent.TimeZoneId.Value);

                                // Counts occurrences before the cancelled date. Example: a daily
                                // series from the 1st, cut on the 5th, keeps the 1st to the 4th.
                                recurring.Count = RecurrenceIterator.Count(originalEvent, eventTimeZone,
                                    recurring.StartDate.Value, dateToDelete.Value);
                            }
                            else {
                                // The series now ends the day before the cut. Cutting on the 10th
                                // gives an end date of the 9th at the same time of day as the cut
                                // date.
                                recurring.EndDate = dateToDelete.Value.AddDays(-1);
                            }

                            //Deleting any exceptions from date deleted on, as the series now ends before it
                            foreach (var exception in _eventExceptionRepository.GetByRecurringIds(new List<long> {
                                recurring.Id
                            }, session).Where(m => m.StartDate >= dateToDelete.Value)) {
                                // An exception's own detail event is deleted first, then the
                                // exception record.
                                if (exception.DetailId != null) {
                                    _eventRepository.Delete(exception.DetailId.Value, session);
                                }

                                _eventExceptionRepository.DeleteItem(exception.Id, session);
                            }

                            // Saved through the modification session's context, so the shortened
                            // rule is written with the rest of the change.
                            _eventRecurringRepository.Save(originalEvent.Recurring,
                                SaveEventRecurringOptions.Full, modificationSession.DbContext);

                            // Participants default to an empty list, so the update is dispatched
                            // even when none were loaded.
                            _calendarEventNotificationDispatcher.SendUpdate(originalEvent, oldEvent,
                                originalEvent.Participants ?? [], user, modificationSession.DbContext);
                        }

                        break;
                    case EventStatus.Confirmed:
                    case EventStatus.Tentative:
                        // ToDate is the new start of the moved occurrence or series; it is
                        // required before any branch runs.
                        if (data.ToDate == null) {
                            throw new ApiException(Consts.ApiStatusCode.ValidateError, "ToDate can not be empty");
                        }
                        // Without an end date the change applies from this occurrence onward. With
                        // one, only this occurrence is replaced, in the else branch below.
                        if (data.EndDate == null) {
                            // Built from the request and attributed to the caller's id, not to the
                            // owner.
                            var newEvent = EventExtensions.MapEvent(data.Event, user.Id).Details;
                            // When the first occurrence is edited there is nothing before it to
                            // keep. "All" moves the master to the new start, keeping its duration.
                            // Otherwise, the master takes the new values in place.
                            if (originalEvent.StartDate == dateToDelete.Value) {
                                if (data.Event.SaveType == EventSaveType.All) {
                                    // Update master wit new start time, make it not recurring
                                    Move(originalEvent, newEvent, originalEvent.DurationInSeconds, modificationSession);
                                    _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest() {
                                        Event = originalEvent,
                                        Notifications = data.Event.Notifications,
                                        User = user
                                    }, modificationSession.DbContext);
                                } else {
                                    // Update master event to have new value
                                    UpdateMasterEvent(newEvent, originalEvent, modificationSession);
                                    _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest() {
                                        Event = newEvent,
                                        Notifications = data.Event.Notifications,
                                        User = user
                                    }, modificationSession.DbContext);
                                }
                            } else {
                                // Splitting off a new series: it gets its own Uid, keeps the
                                // organizer, and has its recurrence id zeroed so its rule is saved
                                // as a new row.
                                newEvent.Uid = GenerateEventUid();
                                newEvent.OrganizerId = originalEvent.OrganizerId;
                                newEvent.Recurring.Id = 0;//Making sure that we are saving new recurring event

                                newEvent.StartDate = data.ToDate.Value;
                                // The new series is dated at ToDate, while its rule starts at the
                                // date where the old series was cut.
                                newEvent.Recurring.StartDate = dateToDelete.Value;

                                // Read before the new event exists, then copied to it once
                                // CreateMasterEvent has run.
                                var eventMaterials = _eventRepository.GetMaterials(originalEvent.Id, modificationSession.DbContext);
                                newEvent.HasMaterials = eventMaterials.FastAny();

                                // update master event
                                if (originalEvent.Recurring.Count != null) {
                                    CalendarTimeZone eventTimeZone = null;
                                    if (originalEvent.TimeZoneId != null)
                                        eventTimeZone = _calendarService.GetTimeZonesById(originalEvent.TimeZoneId.Value);

                                    // Occurrences before the cut stay with the old series and the
                                    // rest move to the new one. Example: ten weekly occurrences
                                    // cut at the fourth give countOld 3 and countNew 7.
                                    var countOld = RecurrenceIterator.Count(originalEvent, eventTimeZone, originalEvent.Recurring.StartDate.Value, dateToDelete.Value);
                                    var countNew = originalEvent.Recurring.Count.Value - countOld;
                                    originalEvent.Recurring.Count = countOld;
                                    newEvent.Recurring.Count = countNew;
                                }
                                else {
                                    // With "All", the new series keeps the length of the remaining
                                    // span. Example: an old series ends on day 30 and is cut on
                                    // day 10; a new start on day 12 gives a new end on day 32.
                                    // Otherwise, the new series keeps the end date from the
                                    // request.
                                    if (originalEvent.Recurring.EndDate != null &&
                                        data.Event.SaveType == EventSaveType.All) {
                                        newEvent.Recurring.EndDate = newEvent.StartDate +
                                                                     (originalEvent.Recurring.EndDate.Value -
                                                                      dateToDelete.Value);
                                    }

                                    // The old series ends the day before the cut, whichever way it
                                    // was bounded before.
                                    originalEvent.Recurring.EndDate = dateToDelete.Value.AddDays(-1);
                                }

                                // This save passes no context argument, unlike the save in the
                                // cancellation branch.
                                _eventRecurringRepository.Save(originalEvent.Recurring,
                                    SaveEventRecurringOptions.Full);

                                // The organizer is added as an attendee of the new series, with a
                                // one-hour attendance window from the new start. The attending
                                // type defaults to Required.
                                if (data.Event.ParticipantInfo != null) {
                                    newEvent.Attendees ??= new List<EventAttending>();
                                    newEvent.Attendees.Add(new EventAttending {
                                        ContactId = organizerUserId,
                                        Type = data.Event.ParticipantInfo.AttendingType ??
                                               AttendingType.Required,
                                        StartDate = newEvent.StartDate,
                                        EndDate = newEvent.StartDate.AddHours(1)
                                    });
                                }

                                // Materials below are attached using newEvent.Id, so the event
                                // must be created first.
                                CreateMasterEvent(newEvent, modificationSession);
                                if (data.Event.Notifications != null) {
                                    foreach (var itemUserEventsNotification in data.Event.Notifications) {
                                        itemUserEventsNotification.Id = 0;
                                    }
                                    // Update notifications
                                    _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest() {
                                        Event = newEvent,
                                        Notifications = data.Event.Notifications,
                                        User = user
                                    }, null, true);
                                }

                                foreach (var eventMaterial in eventMaterials) {
                                    _eventRepository.AddMaterial(eventMaterial, newEvent.Id);
                                }

                                //Deleting any exceptions after date deleted
                                foreach (var exception in _eventExceptionRepository.GetByRecurringIds(new List<long> {
                                    recurring.Id
                                }, session).Where(m => m.StartDate >= dateToDelete.Value)) {
                                    // Exceptions at or after the cut belonged to the part of the
                                    // old series that now lives in the new series, so they and
                                    // their detail events are removed.
                                    if (exception.DetailId != null) {
                                        _eventRepository.Delete(exception.DetailId.Value, session);
                                    }

                                    _eventExceptionRepository.DeleteItem(exception.Id, session);
                                }
                            }
                        } else {
                            // Make exceptional existing event, start data.StartDate end
                            var newEvent = EventExtensions.MapEvent(data.Event, user.Id).Details;
                            // The master's materials are passed along so the detached occurrence
                            // gets them too.
                            var eventMaterials = _eventRepository.GetMaterials(originalEvent.Id, modificationSession.DbContext);
                            newEvent.HasMaterials = eventMaterials.FastAny();
                            newEvent.OrganizerId = originalEvent.OrganizerId;
                            // A new standalone event with no recurrence. It shares the series Uid,
                            // and RecurrenceDt records which occurrence it replaces.
                            newEvent.Id = 0;
                            newEvent.Uid = originalEvent.Uid;
                            newEvent.Type = EventRecurringType.None;
                            newEvent.Recurring = null;
                            newEvent.RecurrenceDt = dateToDelete.Value;
                            // The detached occurrence starts at the requested new time, not at the
                            // original occurrence date.
                            newEvent.StartDate = data.ToDate.Value;

                            if (data.Event.ParticipantInfo != null) {
                                newEvent.Attendees ??= new List<EventAttending>();
                                newEvent.Attendees.Add(new EventAttending {
                                    ContactId = organizerUserId,
                                    Type = data.Event.ParticipantInfo.AttendingType ??
                                           AttendingType.Required,
                                    StartDate = newEvent.StartDate,
                                    EndDate = newEvent.StartDate.AddHours(1)
                                });
                            }

                            // The result carries the created event in Detail; notification
                            // settings are saved against that event.
                            var match =
                                CreateEventRecurrenceFromWeb(originalEvent, newEvent, eventMaterials, modificationSession);

                            if (data.Event.Notifications != null) {
                                foreach (var itemUserEventsNotification in data.Event.Notifications) {
                                    itemUserEventsNotification.Id = 0;
                                }
                                // Update notifications
                                _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest() {
                                    Event = match.Detail,
                                    Notifications = data.Event.Notifications,
                                    User = user
                                }, null, true);
                            }
                            // The only path that returns a value.
                            return match;
                        }

                        break;
                }
                // Reached after cancellations, moves and splits, and for any other status.
                return null;
            }
            finally {
                // The outer session from the using declaration is disposed after this.
                modificationSession?.Dispose();
            }
        }
    }
}
