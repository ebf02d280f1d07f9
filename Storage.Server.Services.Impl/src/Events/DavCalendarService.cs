/*
 * Bridges CalDAV and iCalendar requests to the storage calendar and event repositories, in both
 * directions. Calendar listing and lookup map stored calendars to CalendarDavInfo, giving write
 * access only to the owner. Reads come in two steps: GetObjects returns each uid with its change
 * mark, and GetObjectByUid or GetCalendarObject builds full EventDav objects, including recurrence
 * rules, exceptions, attendees and attachments. Writes in SaveEvent depend on who the organizer
 * is. The organizer creates or updates the master event through an event session. Any other user
 * only records their attendance reaction and may trigger a notification. Each public method opens
 * its own session context, and the event session is always created inside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DevGroup.iCalendar;
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using DevGroup.iCalendar.FilterDav;
using DevGroup.iCalendar.Serialization;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Files;

namespace Storage.Server.Services.Impl.Events;

public sealed class DavCalendarService
    : IDavCalendarService, ICalDavRepository
{
    private readonly IUserRepository _userRepository;
    private readonly IEventExceptionRepository _eventExceptionRepository;
    private readonly IEventRepository _eventRepository;
    private readonly IContactRepository _contactRepository;
    private readonly ICalendarRepository _calendarRepository;
    private readonly IEventAttendingRepository _attendingRepository;
    private readonly ICalendarService _calendarService;
    private readonly IEventService _eventService;
    private readonly IAddressBookService _addressBookService;
    private readonly ICalDavMapperService _calDavMapperService;
    private readonly IFileService _fileService;
    private readonly ICalendarEventNotificationDispatcher _calendarEventNotificationDispatcher;
    private readonly ISystemClock _systemClock;
    private readonly ISessionProvider _sessionProvider;
    private readonly ILogger _logger;

    public DavCalendarService(
        ICalendarService calendarService,
        IEventService eventService,
        IUserRepository userRepository, 
        IAddressBookService addressBookService, 
        ICalDavMapperService calDavMapperService, 
        IEventExceptionRepository eventExceptionRepository, 
        IEventRepository eventRepository,
        IContactRepository contactRepository,
        ISystemClock systemClock,
        ILoggerFactory loggerFactory, 
        ISessionProvider sessionProvider, 
        ICalendarRepository calendarRepository, 
        IEventAttendingRepository attendingRepository, 
        IFileService fileService, 
        ICalendarEventNotificationDispatcher calendarEventNotificationDispatcher)
    {
        _logger = loggerFactory.CreateLogger<DavCalendarService>();
        _calendarService = calendarService;
        _eventService = eventService;
        _userRepository = userRepository;
        _addressBookService = addressBookService;
        _calDavMapperService = calDavMapperService;
        _eventExceptionRepository = eventExceptionRepository;
        _eventRepository = eventRepository;
        _contactRepository = contactRepository;
        _systemClock = systemClock;
        _sessionProvider = sessionProvider;
        _calendarRepository = calendarRepository;
        _attendingRepository = attendingRepository;
        _fileService = fileService;
        _calendarEventNotificationDispatcher = calendarEventNotificationDispatcher;
    }

    /// <summary>
    /// Builds one iCalendar text holding every event of a calendar the user can see. It throws
    /// NotFound when the id is not among the calendars resolved for the user. Null entries from
    /// GetObjects are skipped, and each uid expands to its master plus overrides.
    /// </summary>
    public string GetCalendarItems(string id, DavUserInfo davUserInfo)
    {
        var foundCalendar = GetCalendarById(id, davUserInfo);
        if (foundCalendar == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Calendar not found " + id);
        }

        var foundCalendarDav = (CalendarDav)foundCalendar;
        foundCalendarDav.Method = Method.PUBLISH;

        var calendarObjects = GetObjects(foundCalendar, davUserInfo);

        foreach (var obj in calendarObjects)
        {
            if (obj != null)
            {
                // GetObjects answers each uid with its change mark only; the events are read whole by uid, as REPORT does.
                foundCalendarDav.Events.AddRange(GetObjectByUid(id, obj.UID, davUserInfo).OfType<EventDav>());
            }
        }

        // Serialization happens only after all events are attached, so the output holds a single
        // calendar with every VEVENT.
        return ConvertToString(foundCalendarDav);
    }

    /// <summary>
    /// Writes through a StringWriter, so the result is the serializer's text output with no byte
    /// encoding step, unlike GetIcs below.
    /// </summary>
    private static string ConvertToString(CalendarDav calendar)
    {
        var serializer = new CalendarSerializer();
        using var writer = new StringWriter();
        serializer.Serialize(writer, calendar);
        return writer.ToString();
    }

    /// <summary>
    /// Lists the calendars the user can see, read through the calendar service and not the DAV
    /// repository. A non-DavUserInfo user reaches the service as null.
    /// </summary>
    public IQueryable<ICalendarInfo> GetCalendars(IUserInfo user)
    {
        using var context = _sessionProvider.Get();
        var u = (user as DavUserInfo)?.User;
        var calendars = _calendarService.GetAvailableCalendars(u);
        var result = new List<ICalendarInfo>();
        foreach (var availableCalendar in calendars.Values)
        {
            // Calendars without a Uid get a fresh GUID. The Uid is saved right away, so the DAV ID
            // stays the same on later listings.
            if (string.IsNullOrEmpty(availableCalendar.Uid))
            {
                availableCalendar.Uid = Guid.NewGuid().ToString();
                _calendarService.Save(availableCalendar, u, context);
            }

            var item = MapItem(availableCalendar);
            SetAccessRights(u, availableCalendar, item);
            result.Add(item);
        }

        // The list is fully built before AsQueryable, so the session context can be disposed
        // safely when the method returns.
        return result.AsQueryable();

    }

    /// <summary>
    /// Name fills both Name and Description. A missing Timestamp falls back to the current UTC
    /// time, so such calendars look modified on every request.
    /// </summary>
    private static CalendarDavInfo MapItem(Storage.Server.Contracts.Entities.Calendar.Calendar availableCalendar)
    {
        return new CalendarDavInfo
        {
            Description = availableCalendar.Name,
            ID = availableCalendar.Uid,
            Name = availableCalendar.Name,
            LastModified = availableCalendar.Timestamp ?? DateTime.UtcNow,
            Color = availableCalendar.Color
        };
    }

    /// <summary>
    /// The client-chosen id is stored as the calendar's Uid, and the calendar is always created
    /// with User type. The returned item is writable when the saved calendar's owner is this user.
    /// </summary>
    public ICalendarInfo CreateCalendar(string id, string name, IUserInfo user)
    {
        using var context = _sessionProvider.Get();
        var u = (user as DavUserInfo)?.User;

        var calendar = _calendarService.Save(new Storage.Server.Contracts.Entities.Calendar.Calendar
        {
            Uid = id,
            Name = name,
            Type = CalendarType.User
        }, u, context);
        var item = MapItem(calendar);
        SetAccessRights(u, calendar, item);

        return item;
    }

    /// <summary>
    /// With a DavUserInfo user, only calendars available to that user can be found. Without one,
    /// the calendar is looked up by Uid alone, and its owner is then loaded to compute rights. As a
    /// result, the owner always comes out with write access in that case.
    /// </summary>
    public ICalendarInfo? GetCalendarById(string id, IUserInfo user)
    {
        var internalUser = (user as DavUserInfo)?.User;
        var found = GetCalendar(id, internalUser);
        if (found == null)
        {
            return null;
        }

        internalUser ??= _userRepository.Get(found.OwnerId);

        var calendarDavInfo = MapItem(found);
        SetAccessRights(internalUser, found, calendarDavInfo);

        return calendarDavInfo;
    }

    /// <summary>
    /// Write access is only ever granted, never cleared. It is set only when the calendar's OwnerId
    /// equals the user's Id, so calendars shared with the user stay read-only.
    /// </summary>
    private static void SetAccessRights(User user, Storage.Server.Contracts.Entities.Calendar.Calendar found,
        CalendarDavInfo calendarDavInfo)
    {
        if (found.OwnerId == user.Id)
        {
            calendarDavInfo.HasWriteAccess = true;
        }
    }

    /// <summary>
    /// The user decides the search scope. Null searches every calendar by Uid. A user searches only
    /// the values of GetAvailableCalendars, returning the first calendar whose Uid matches.
    /// </summary>
    private Storage.Server.Contracts.Entities.Calendar.Calendar? GetCalendar(string id, User? user)
    {
        if (user == null)
        {
            return _calendarService.Get(id);
        }

        var availableCalendars = _calendarService.GetAvailableCalendars(user);
        return availableCalendars.Values
            .FirstOrDefault(x => x.Uid == id);
    }

    /// <summary>
    /// Returns the master and its stored occurrences for one uid, or an empty list when the user or
    /// calendar cannot be resolved. Events are looked up under the calendar owner's id, not the
    /// requesting user's, so shared calendars return the owner's events.
    /// </summary>
    public List<ICalendarObject> GetObjectByUid(string calendarId, string uid, IUserInfo user)
    {
        var u = (user as DavUserInfo)?.User;
        if (u == null)
        {
            return new List<ICalendarObject>();
        }

        var internalCalendar = GetCalendar(calendarId, u);
        if (internalCalendar == null)
        {
            return new List<ICalendarObject>();
        }

        using var sessionContext = _sessionProvider.Get();
        var result = new List<ICalendarObject>();
        var foundEvents = _eventRepository.GetEvent(uid, internalCalendar.OwnerId, sessionContext);
        var masterIndex = -1;
        for (var i = 0; i < foundEvents.Count; i++)
        {
            var eventDetail = foundEvents[i];
            // A row with a positive OriginalId is replaced by the event it points to. If that
            // event is missing, the row itself is mapped.
            if (eventDetail.OriginalId > 0)
            {
                var original = _eventRepository.GetEvent(eventDetail.OriginalId);
                if (original != null)
                {
                    eventDetail = original;
                }
            }

            // The master is the event without a RecurrenceDt. Its position in result is recorded
            // before the add, so masterIndex equals the index it will get. If several rows lack
            // RecurrenceDt, the last one wins.
            if (eventDetail.RecurrenceDt == null)
            {
                masterIndex = result.Count;
            }

            var mapEvent = EventDetailToEventDav(eventDetail, sessionContext);
            if (eventDetail.HasMaterials)
            {
                var documents = _eventRepository.GetMaterials(eventDetail.Id, sessionContext);
                // The pattern match also skips a null list, not just an empty one. Attachments is
                // created only when at least one document id exists.
                if (documents is { Count: > 0 })
                {
                    mapEvent.Attachments = new List<AttachDav>();
                    foreach (var item in documents)
                    {
                        try
                        {
                            var file = _fileService.GetByDocumentId(item);
                            // Documents with no stream or file metadata are skipped silently. Only
                            // read failures reach the catch below.
                            if (file?.Stream is null || file.File is null)
                            {
                                continue;
                            }

                            using var stream = file.Stream;
                            using var memoryStream = new MemoryStream();
                            stream.CopyTo(memoryStream);
                            // The whole document is buffered in memory and sent inline as base64
                            // binary. The hash is SHA-1 over the base64 text, not over the raw
                            // bytes.
                            var byteArray = memoryStream.ToArray();
                            mapEvent.Attachments.Add(new AttachDav()
                            {
                                Encoding = "BASE64",
                                Value = "BINARY", 
                                FmtType = file.File.MimeType,
                                FileName = file.File.Name,
                                Binary = byteArray,
                                FileHash = StringHelper.GetSha1Hash(Convert.ToBase64String(byteArray))
                            });
                        }
                        catch (Exception e)
                        {
                            // One failing document is logged and skipped, so the event is still
                            // returned with its other attachments.
                            _logger.LogError(e, "Failed to attach document {DocumentId} for event {EventDetailId}", item, eventDetail.Id);
                        }
                    }
                }
            }

            result.Add(mapEvent);
        }

        // Moves the master to the front. For example, [occurrence A, occurrence B, master] has
        // masterIndex 2 and becomes [master, B, A]. When the master is already first (masterIndex
        // 0) or was not found (-1), nothing changes.
        if (masterIndex > 0 && result.Count > 1)
        {
            (result[0], result[masterIndex]) = (result[masterIndex], result[0]);
        }

        return result;
    }

    /// <summary>
    /// Maps a stored event to EventDav, reading contacts, recurrence exceptions, participants and
    /// attendance through the given session. LastModified is stamped with the current time on every
    /// call, not taken from storage.
    /// </summary>
    private EventDav EventDetailToEventDav(EventDetail eventDetail, ISessionContext sessionContext)
    {
        // End is derived from the duration. For example, a start of 10:00 with DurationInSeconds
        // 5400 gives an End of 11:30. IsAllDay also switches both date-only flags, so all-day
        // events are written without times.
        var result = new EventDav()
        {
            UID = eventDetail.Uid,
            Start = eventDetail.StartDate,
            IsAllDay = eventDetail.IsAllDay ?? false,
            End = eventDetail.StartDate.AddSeconds(eventDetail.DurationInSeconds),
            Description = eventDetail.Description,
            Summary = eventDetail.Name,
            Location = eventDetail.Address,
            Sequence = eventDetail.Sequence,
            RecurrenceId = eventDetail.RecurrenceDt,
            LastModified = DateTime.UtcNow,
            StartDateWithoutTime = eventDetail.IsAllDay ?? false,
            EndDateWithoutTime = eventDetail.IsAllDay ?? false
        };
        
        // A missing organizer contact leaves Organizer unset and is not an error.
        if (eventDetail.OrganizerId != null)
        {
            var organizer = _contactRepository.Get(eventDetail.OrganizerId.Value, sessionContext);
            if (organizer != null)
            {
                result.Organizer = new ContactDav()
                {
                    Name = organizer.FullName,
                    Email = organizer.Email
                };
            }
        }
        // A rule is built only for non-OneTime types that have a Recurring record. Start is then
        // replaced by the series start, so an occurrence row still reports where the series
        // begins.
        if (eventDetail.Type != EventRecurringType.OneTime && eventDetail.Recurring is not null)
        {
            var eventRecurring = eventDetail.Recurring;
            
            result.Start = eventRecurring.StartDate;
            var rRule = new Recurrence()
            {
                Count = eventRecurring.Count,
                Until = eventRecurring.EndDate
                
            };
            // Interval is only copied when positive. Null or zero leaves it unset, which means the
            // default of 1.
            if (eventRecurring.Interval != null && eventRecurring.Interval > 0)
            {
                rRule.Interval = eventRecurring.Interval;
            }

            if (eventRecurring.DayNumber.HasValue)
            {
                // Only one BYMONTHDAY and one BYMONTH value can be produced, because each comes
                // from a single nullable number.
                rRule.ByMonthDay = new[] { eventRecurring.DayNumber.Value };
            }
            
            if (eventRecurring.MonthNumber.HasValue)
            {
                rRule.ByMonth = new[] { eventRecurring.MonthNumber.Value };
            }

            var days = new List<string>();

            var prefix = "";
            // WeekNumber becomes a prefix on every weekday code. For example, WeekNumber 2 with
            // Monday and Friday flags gives ByDay ["2MO", "2FR"], while no WeekNumber gives ["MO",
            // "FR"].
            if (eventRecurring.WeekNumber.HasValue)
            {
                prefix = eventRecurring.WeekNumber.Value.ToString(CultureInfo.InvariantCulture);
            }
            // The flags are tested one by one in Monday to Sunday order, so ByDay always lists
            // days in that order, whatever order they were combined in.
            if (eventRecurring.DayOfWeek != null)
            {
                var value = eventRecurring.DayOfWeek.Value;
                if (value.HasFlag(DaysOfWeek.Monday))
                {
                    days.Add(prefix + "MO");
                }

                if (value.HasFlag(DaysOfWeek.Tuesday))
                {
                    days.Add(prefix + "TU");
                }

                if (value.HasFlag(DaysOfWeek.Wednesday))
                {
                    days.Add(prefix + "WE");
                }

                if (value.HasFlag(DaysOfWeek.Thursday))
                {
                    days.Add(prefix + "TH");
                }

                if (value.HasFlag(DaysOfWeek.Friday))
                {
                    days.Add(prefix + "FR");
                }

                if (value.HasFlag(DaysOfWeek.Saturday))
                {
                    days.Add(prefix + "SA");
                }

                if (value.HasFlag(DaysOfWeek.Sunday))
                {
                    days.Add(prefix + "SU");
                }
            }

            // Recurring types outside these four cases leave Frequency unset on the rule.
            switch (eventDetail.Type)
            {
                case EventRecurringType.EachDay:
                    rRule.Frequency = Frequencies.DAILY;
                    break;
                case EventRecurringType.EachWeek:
                    rRule.Frequency = Frequencies.WEEKLY;
                    break;
                case EventRecurringType.EachMonth:
                    rRule.Frequency = Frequencies.MONTHLY;
                    break;
                case EventRecurringType.EachYear:
                    rRule.Frequency = Frequencies.YEARLY;
                    break;
            }

            // ByDay is assigned only when at least one day flag matched. Otherwise the rule keeps
            // whatever default Recurrence has.
            if (days.Count > 0)
            {
                rRule.ByDay = days.ToArray();
            }
            result.RRule = rRule;
        }

        // Only deleted or canceled exceptions that have a StartDate become EXDATE entries. Changed
        // occurrences are not added here, because they come back as separate rows.
        if ((eventDetail.RecurringId != null))
        {
            var exceptions = _eventExceptionRepository.GetByRecurringIds(new List<long>() { eventDetail.RecurringId.Value }, sessionContext);
            foreach (var exception in exceptions)
            {
                if (exception.IsDeletedOrCanceled)
                {
                    if (exception.StartDate.HasValue)
                    {
                        result.ExDate ??= new();
                        result.ExDate.Add(exception.StartDate.Value);
                    }
                }
            }
        }

        var participants = _eventRepository.GetParticipants(eventDetail.Id, sessionContext);

        // Attendance for the event is loaded once, for all contacts. Each participant is then
        // matched against this list in memory.
        var attendingCore = _attendingRepository.GetByEvents(new List<long>() { eventDetail.Id }, null, sessionContext);
        foreach (var participant in participants)
        {
            var organizer = _contactRepository.Get(participant.EntityId, sessionContext);
            // Participants whose contact no longer exists are logged and left out of the attendee
            // list.
            if (organizer == null)
            {
                _logger.LogWarning("Contact with ID {ParticipantEntityId} does not exist.", participant.EntityId);
                continue;
            }

            var attendee = new Attendee()
            {
                Email = organizer.Email,
                Name = organizer.FullName
            };
            // For an occurrence row, the reaction whose StartDate equals the row's RecurrenceDt is
            // used. For the master, the reaction with no StartDate is used. A participant with no
            // match keeps the attendee's default PartStat.
            EventAttending? attending = eventDetail.RecurrenceDt.HasValue
                ? attendingCore.FirstOrDefault(x => x.ContactId == participant.EntityId && x.StartDate.HasValue && x.StartDate.Value == eventDetail.RecurrenceDt.Value)
                : attendingCore.FirstOrDefault(x => x.ContactId == participant.EntityId && x.StartDate == null);
            if (attending != null)
            {
                // AttendingType values outside these four cases leave PartStat unset.
                switch (attending.Type)
                {
                    case AttendingType.None:
                        attendee.PartStat = AttendeePartStat.NEEDS_ACTION;
                        break;
                    case AttendingType.WillVisit:
                        attendee.PartStat = AttendeePartStat.ACCEPTED;
                        break;
                    case AttendingType.NotVisit:
                        attendee.PartStat = AttendeePartStat.DECLINED;
                        break;
                    case AttendingType.Maybe:
                        attendee.PartStat = AttendeePartStat.TENTATIVE;
                        break;
                }
            }

            result.Attendees.Add(attendee);
        }
        return result;
    }

    /// <summary>
    /// Turns an uploaded .ics stream into a save request aimed at the user's Default calendar. Only
    /// the first calendar and its first event are read.
    /// </summary>
    public SaveEventRequest GetRequestFromIcs(Stream ics, User? user)
    {
        // A null user is rejected before the stream is read, so no parsing or lookup happens for
        // anonymous calls.
        ArgumentNullException.ThrowIfNull(user);

        var streamReader = new StreamReader(ics);
        var calendars = Serializer.Deserialize(streamReader);
        var calendar = calendars.FirstOrDefault();
        
        var e = calendar!.Events.FirstOrDefault();

        var defaultCalendar = _calendarService.GetAvailableCalendars(user).Select(x => x.Value)
            .FirstOrDefault(x => x.Type == CalendarType.Default);
        // A user without a Default-type calendar cannot import, and the call throws NotFound.
        if (defaultCalendar == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Not found default calendar");
        }

        using var sessionContext = _sessionProvider.Get();
        var foundEvents = _eventRepository.GetEvent(e!.UID, user.Id, sessionContext);
        // An import whose UID already exists for this user is refused, so an .ics file can never
        // update an existing event.
        if (foundEvents.FastAny())
        {
            throw new ApiException(ApiStatusCode.NotFound, "Event with this UID already exists");
        }

        var result = _calDavMapperService.MapEvent(e, defaultCalendar, user);
        return result;
    }

    /// <summary>
    /// Returns only the user's main calendar, wrapped as a one-item CalDAV list.
    /// </summary>
    public List<ICalDavCalendar> Get(IUserInfo user)
    {
        using var context = _sessionProvider.Get();
        var u = (user as DavUserInfo)?.User;

        var mainCalendar = _calendarService.GetMain(u, context);

        return new List<ICalDavCalendar> { new CalDavCalendar(mainCalendar) };
    }

    /// <summary>
    /// Returns every calendar available to the user, not just the main one.
    /// </summary>
    public List<ICalDavCalendar> GetMain(IUserInfo user)
    {
        var u = (user as DavUserInfo)?.User;

        return _calendarService.GetAvailableCalendars(u)
            .Values
            .Select(x => (ICalDavCalendar)new CalDavCalendar(x))
            .ToList();
    }

    /// <summary>
    /// Builds the invitation text for one event. For a recurring event, only the first object is
    /// used, which is the series root from GetCalendarObject. Any exceptions are dropped.
    /// </summary>
    public string? GetIcs(long eventId)
    {
        var calendarObjects = GetCalendarObject(eventId);
        return GetIcs(calendarObjects.FirstOrDefault());
    }

    /// <summary>
    /// Wraps the object in a REQUEST calendar with version 2.0. A null object is still passed to
    /// AddItem.
    /// </summary>
    private string? GetIcs(ICalendarObject? obj)
    {
        var calendar = new CalendarDav
        {
            Method = Method.REQUEST,
            Version = "2.0",
            ProdID = "TORTELIO"
        };

        calendar.AddItem(obj);

        var serializer = new CalendarSerializer();
        using var memoryStream = new MemoryStream();

        serializer.Serialize(memoryStream, calendar);

       
        // The serializer writes bytes into the memory stream, and the text is read back assuming
        // UTF-8.
        return Encoding.UTF8.GetString(memoryStream.ToArray());
    }

    /// <summary>
    /// Resolves a uid and owner through the repository's Get, then builds the same object list as
    /// GetCalendarObject.
    /// </summary>
    public List<ICalendarObject>? GetObject(string uid, long ownerId)
    {
        var original = _eventRepository.Get(uid, ownerId);
        return GetCalendarObject(original);
    }

    /// <summary>
    /// Applies a CalDAV PUT. The organizer's email on the first VEVENT decides the path. A missing
    /// email, or one matching the user's email case-insensitively, is treated as the user's own
    /// event. Any other organizer means the user is only an attendee.
    /// </summary>
    public string SaveEvent(string calendarId, CalendarDav @event, IUserInfo user)
    {
        Storage.Server.Contracts.Models.User internalUser;
        using var sessionContext = _sessionProvider.Get();
        // The calendar is found by its DAV id through the repository. A missing calendar throws
        // NotFound before any event session starts.
        var foundCalendar = _calendarRepository.Get(calendarId, sessionContext);
        if (foundCalendar == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Not found Calendar " + calendarId);
        }

        // The user is cast without a check, so a non-DavUserInfo caller fails here with
        // InvalidCastException.
        internalUser = ((DavUserInfo)user).User;

        // All creates, updates and attendance saves below run inside this one event session.
        // Disposing it at the end of the method closes every change together.
        using var eventSession = _eventService.CreateSession(sessionContext, NotifyChannels.Email, internalUser, EventSourceType.CalDav, null);
        
        // Process only organizer by owner of event, and process reactions for organizer, not by owner
        var email = @event.Events[0].Organizer?.Email;
        if (string.IsNullOrEmpty(email) || email.Equals(internalUser.Email, StringComparison.InvariantCultureIgnoreCase))
        {
            var groups = _calDavMapperService.GetEventsGroups(@event);
            // The body must group into exactly one event series. Zero or several groups are
            // rejected as BadRequest before anything is written.
            if (groups.Count != 1)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Event count {groups.Count}");
            }

            var group = groups[0];
            if (!group.Success || group.Main == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "!group.Success || group.Main == null");
            }

            var detail =  _calDavMapperService.GetEventDavToDetailsMappingSession(internalUser, sessionContext).MapMasterEvent(group);
            var originals = _eventRepository.GetEvent(group.Uid, internalUser.Id, sessionContext);
            // A new uid creates the master in the calendar named in the request. An existing uid
            // updates the stored master but keeps that master's CalendarId, so a PUT cannot move
            // an event to another calendar.
            if (originals.Count == 0)
            {
                detail.SourceType = EventSourceType.CalDav;
                detail.CalendarId = foundCalendar.Id;
                _eventService.CreateMasterEvent(detail, eventSession);
            }
            else
            {
                var master = originals.FirstOrDefault(x => x.RecurrenceDt == null);
                // Existing rows with no master (every row has a RecurrenceDt) cannot be updated,
                // so the call throws.
                if (master == null)
                {
                    throw new ApiException(ApiStatusCode.Error, "Not found existed master event");
                }

                detail.CalendarId = master.CalendarId;
                _eventService.UpdateMasterEvent(detail, master, eventSession);
            }
        }
        else
        {
            // Attendee path. Nothing happens if the user has no stored copy of the uid. Otherwise
            // each VEVENT in the body is checked for an attendee with the user's email.
            var originals = _eventRepository.GetEvent(@event.Events[0].UID, internalUser.Id, sessionContext);
            if (originals.Count > 0)
            {
                var master = originals.FirstOrDefault(x => x.RecurrenceDt == null);
                foreach (var eventDav in @event.Events)
                {
                    var attendee = eventDav.Attendees.FirstOrDefault(x =>
                        x.Email.Equals(internalUser.Email, StringComparison.InvariantCultureIgnoreCase));
                    if (attendee != null)
                    {
                        // An override is matched by RecurrenceId. When no stored occurrence has
                        // that date, the reaction falls back to the master.
                        var foundEvent = eventDav.RecurrenceId == null ? master : (originals.FirstOrDefault(x =>
                            x.RecurrenceDt != null && x.RecurrenceDt.Value == eventDav.RecurrenceId.Value)
                                                                                   ?? master);
                        if (foundEvent != null)
                        {
                            // The reacting attendee is turned into a contact in the user's address
                            // book, and its id keys the attendance records.
                            var contactId = _addressBookService.EnsureContact(new Contact()
                            {
                                Email = attendee.Email,
                                FullName = attendee.Name,
                            }, internalUser);

                            if (TryGetReactionType(attendee.PartStat, out var reactionType))
                            {
                                // A reaction is dated by the VEVENT's RecurrenceId when present,
                                // otherwise by the stored event's start. The same date is used to
                                // look up any earlier reaction.
                                var reactionStartDate = eventDav.RecurrenceId ?? foundEvent.StartDate;
                                var recurrenceId = eventDav.RecurrenceId ?? foundEvent.RecurrenceDt;
                                var foundAttending = _attendingRepository
                                    .GetByEvents(new List<long>() { foundEvent.Id }, contactId, sessionContext)
                                    .FirstOrDefault(x => x.StartDate != null && x.StartDate.Value == reactionStartDate);
                                var newAttending = new EventAttending
                                {
                                    ContactId = contactId,
                                    EventId = foundEvent.GetBaseEventId(),
                                    StartDate = reactionStartDate,
                                    Type = reactionType
                                };

                                // EndDate is set for single occurrences and one-time events. For
                                // example, a reaction at 09:00 to an event with DurationInSeconds
                                // 3600 gets an EndDate of 10:00. A reaction to a whole series
                                // keeps no EndDate.
                                if (recurrenceId.HasValue)
                                {
                                    newAttending.EndDate = reactionStartDate.AddSeconds(foundEvent.DurationInSeconds);
                                }
                                else if (foundEvent.Type == EventRecurringType.OneTime)
                                {
                                    newAttending.EndDate = foundEvent.StartDate.AddSeconds(foundEvent.DurationInSeconds);
                                }
                                // The change test runs before saving. It uses object.Equals, so it
                                // is true whenever no earlier reaction exists for that date, and
                                // otherwise depends on how EventAttending defines equality.
                                var hasChanged = foundAttending == null
                                                 || !Equals(foundAttending, newAttending);

                                _eventService.SaveAttending(
                                    foundEvent,
                                    contactId,
                                    newAttending,
                                    eventSession);

                                // The reaction is always saved, but the notification goes out only
                                // when it changed, so repeated PUTs of the same answer do not send
                                // it again.
                                if (hasChanged)
                                {
                                    PublishReactionNotification(
                                        foundEvent,
                                        contactId,
                                        reactionType,
                                        reactionStartDate,
                                        recurrenceId,
                                        eventSession);
                                }
                            }
                            else
                            {
                                // PartStats with no reaction mapping go to
                                // EventOperations.SaveAttendee. Here the earlier record is matched
                                // by the event's own StartDate, not by a RecurrenceId.
                                var foundAttending = _attendingRepository.GetByEvents(new List<long> { foundEvent.Id }, contactId, sessionContext)
                                    .FirstOrDefault(x => x.StartDate != null && x.StartDate.Value == foundEvent.StartDate);
                                EventOperations.SaveAttendee(
                                    foundEvent,
                                    foundAttending,
                                    attendee,
                                    contactId,
                                    _eventService,
                                    eventSession);
                            }
                        }
                    }
                }
            }
        }

        // The return value is the current UTC tick count as invariant text. This is the same tick
        // format that GetDeletedObjects turns back into a DateTime.
        return _systemClock.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sends a reaction notice to the organizer for one event or occurrence. It does nothing when
    /// the event has no organizer or when the reacting contact is the organizer.
    /// </summary>
    private void PublishReactionNotification(
        EventDetail eventDetail,
        long contactId,
        AttendingType reactionType,
        DateTime reactionStartDate,
        DateTime? recurrenceId,
        EventModificationSession eventModificationSession)
    {
        if (eventDetail.OrganizerId == null || contactId == eventDetail.OrganizerId.Value)
        {
            return;
        }

        // The event is cloned, so changing the occurrence fields never touches the instance still
        // used by the calling session.
        var eventDetailCopy = eventDetail.Clone();
        if (recurrenceId.HasValue)
        {
            eventDetailCopy.RecurrenceDt = recurrenceId;
            // StartDate is moved to the reaction date only when the event is not already that
            // occurrence. For example, a master starting on the 1st with a reaction to the 8th is
            // sent with RecurrenceDt and StartDate both set to the 8th.
            if ((eventDetail.RecurrenceDt == null)
                || eventDetail.RecurrenceDt.Value != recurrenceId.Value)
            {
                eventDetailCopy.StartDate = reactionStartDate;
            }
        }

        _calendarEventNotificationDispatcher.SendReaction(
            eventDetailCopy,
            contactId,
            reactionType,
            eventModificationSession,
            recurrenceId);
    }

    /// <summary>
    /// Only DECLINED, ACCEPTED and TENTATIVE count as reactions. Every other PartStat returns false
    /// with None, which sends SaveEvent to the SaveAttendee path.
    /// </summary>
    private static bool TryGetReactionType(AttendeePartStat partStat, out AttendingType reactionType)
    {
        switch (partStat)
        {
            case AttendeePartStat.DECLINED:
                reactionType = AttendingType.NotVisit;
                return true;
            case AttendeePartStat.ACCEPTED:
                reactionType = AttendingType.WillVisit;
                return true;
            case AttendeePartStat.TENTATIVE:
                reactionType = AttendingType.Maybe;
                return true;
            default:
                reactionType = AttendingType.None;
                return false;
        }
    }

    /// <summary>
    /// Tasks are not supported, and this method always throws.
    /// </summary>
    public string SaveToDo(string calendarId, CalendarDav todo, IUserInfo user)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Builds the objects for one stored event id. This is either a single event, or a series root
    /// followed by its exception overrides. A recurring event with no Recurring record or no series
    /// StartDate yields an empty list.
    /// </summary>
    private List<ICalendarObject> GetCalendarObject(long eventId)
    {
        var result = new List<ICalendarObject>();
        var eventDetails = _eventRepository.GetEvent(eventId);
        // A derived row is swapped for its original, and eventId is switched too, so participants
        // are read for the original event.
        if (eventDetails.OriginalId > 0)
        {
            var original = _eventRepository.GetEvent(eventDetails.OriginalId);
            if (original != null)
            {
                eventDetails = original;
                eventId = original.Id;
            }
        }

        // Events without a Uid get a GUID, which is saved at once so the next export returns the
        // same uid.
        if (string.IsNullOrEmpty(eventDetails.Uid))
        {
            eventDetails.Uid = Guid.NewGuid().ToString();
            _eventRepository.UpdateUid(eventDetails.Id, eventDetails.Uid);
        }

        var participants = _eventRepository.GetParticipants(eventId);
        eventDetails.Participants = participants;

        if (eventDetails.Type == EventRecurringType.OneTime)
        {
            var date = eventDetails.StartDate;

            result.Add(MapEvent(eventDetails, date));
        }
        else
        {
            var recurring = eventDetails.Recurring;
            if (recurring != null)
            {
                if (recurring.StartDate.HasValue)
                {
                    var exceptions = _eventExceptionRepository.GetByRecurringIds(new List<long> { recurring.Id });

                    // The root is mapped at the series start, not at the stored row's start. The
                    // exceptions follow it in the list, so callers taking the first item get the
                    // root.
                    var root = MapEvent(eventDetails, recurring.StartDate.Value);
                    var exs = MapExceptions(exceptions, eventDetails);

                    result.Add(root);

                    result.AddRange(exs);
                }
            }
        }


        return result;
    }

    /// <summary>
    /// Uses the MapEventDav extension for the base mapping, then sets Organizer, Sequence and a
    /// CANCELLED status from the stored event. Other statuses leave Status as the extension set it.
    /// </summary>
    private EventDav MapEvent(EventDetail eventDetail, DateTime startDate)
    {
        var eventDav = eventDetail.MapEventDav(startDate, ids => _contactRepository.Get(ids), _logger);

        if (eventDetail.OrganizerId.HasValue)
        {
            var organizer = _contactRepository.Get(eventDetail.OrganizerId.Value);
            if (organizer != null)
            {
                eventDav.Organizer = new ContactDav()
                {
                    Name = organizer.FullName,
                    Email = organizer.Email,
                };
            }
        }

        eventDav.Sequence = eventDetail.Sequence;

        if (eventDetail.Status == EventStatus.Canceled)
        {
            eventDav.Status = Statuses.CANCELLED;
        }

        return eventDav;
    }

    /// <summary>
    /// Always throws. Writes go through SaveEvent instead.
    /// </summary>
    public Tuple<string, DateTime> Save(string calendarId, CalendarDav @event, IUserInfo user)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Answers a calendar-query REPORT. The calendar is looked up again by its DAV ID, and events
    /// are searched from ten years back to ten years ahead unless the filter holds a time range.
    /// </summary>
    public IQueryable<ICalendarObject> GetObjectsByFilter(ICalendarInfo? calendar, FilterDav? filter, IUserInfo user)
    {
        if (calendar == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Calendar not found");
        }

        var u = (user as DavUserInfo)?.User;
        var foundCalendar = _calendarService.Get(calendar.ID);
        if (foundCalendar == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Calendar not found " + calendar.ID);
        }

        var eventDataRequest = new EventDataRequest
        {
            StartDate = DateTime.UtcNow.AddYears(-10),
            EndDate = DateTime.UtcNow.AddYears(10),
            CalendarIds = new List<long>() { foundCalendar.Id },
            User = u
        };
        if (filter != null)
        {
            FillRequest(filter.Filters, eventDataRequest);
        }

        return GetCalendarObjects(eventDataRequest);
    }

    /// <summary>
    /// Lists events deleted from the calendar after the given time, read as DateTime ticks,
    /// matching the value SaveEvent returns.
    /// </summary>
    public List<EventDeleted> GetDeletedObjects(ICalendarInfo calendar, long time, IUserInfo user)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        var foundCalendar = _calendarService.Get(calendar.ID);
        return _eventRepository.GetDeletedEvents(foundCalendar.Id, new DateTime(time))
            .Select(x => new EventDeleted()
            {
               CalendarId = x.CalendarId,
               Id = x.Id,
               LastModificationDate = x.LastModificationDate,
               Uid = x.Uid
            }).ToList();
    }

    /// <summary>
    /// Walks nested comp-filters depth first. Each time-range found replaces both dates, so the
    /// last one visited wins. For example, a VCALENDAR filter holding a VEVENT filter with a range
    /// uses the VEVENT range.
    /// </summary>
    private static void FillRequest(CompFilter[] filterFilterFilters, EventDataRequest eventDataRequest)
    {
        foreach (var compFilter in filterFilterFilters)
        {
            if (compFilter.TimeRange != null)
            {
                eventDataRequest.StartDate = compFilter.TimeRange.Start;
                eventDataRequest.EndDate = compFilter.TimeRange.End;
            }

            if (compFilter.Filters != null)
            {
                FillRequest(compFilter.Filters, eventDataRequest);
            }
        }
    }

    /// <summary>
    /// With no calendar, returns full objects from all available calendars over the twenty-year
    /// window. With a calendar, returns only uid and change-mark stubs, and callers such as
    /// GetCalendarItems must load each uid separately.
    /// </summary>
    public IQueryable<ICalendarObject> GetObjects(ICalendarInfo? calendar, IUserInfo user)
    {
        var u = (user as DavUserInfo)?.User;
        if (calendar == null)
        {
            var availableCalendars = _calendarService.GetAvailableCalendars(u);
            var eventDataRequest = new EventDataRequest
            {
                StartDate = DateTime.UtcNow.AddYears(-10),
                EndDate = DateTime.UtcNow.AddYears(10),
                CalendarIds = availableCalendars.Select(x => x.Key).ToList(),
                User = u
            };

            return GetCalendarObjects(eventDataRequest);
        }

        var foundCalendar = _calendarService.Get(calendar.ID);
        if (foundCalendar == null)
        {
            // An unknown calendar id gives an empty result here, while GetObjectsByFilter throws
            // NotFound for the same case.
            return new List<ICalendarObject>().AsQueryable();
        }

        if (u == null)
        {
            u = _userRepository.Get(foundCalendar.OwnerId);
        }
        var found = _eventRepository.GetCalendarItems(foundCalendar.Id);
        var result = new Dictionary<string, EventDetail>();
        foreach (var eventDetail in found)
        {
            if (string.IsNullOrWhiteSpace(eventDetail.Uid))
            {
                _logger.LogWarning("Event does not have Uid {EvId}", eventDetail.Id);
                continue;
            }

            // Rows without a uid are skipped. For rows sharing a uid, TryAdd keeps only the first,
            // so its LastModificationDate becomes the uid's change mark.
            result.TryAdd(eventDetail.Uid, eventDetail);
        }

        return result.Values
            .Select(x => new EventDav()
            {
                UID = x.Uid,
                LastModified = x.LastModificationDate
            }).AsQueryable();
    }

    /// <summary>
    /// Loads events for the request, swapping each derived row for its original in place. All
    /// exceptions for the recurring series are then fetched in one query.
    /// </summary>
    private IQueryable<ICalendarObject> GetCalendarObjects(EventDataRequest eventDataRequest)
    {
        var result = new List<ICalendarObject>();
        using var sessionContext = _sessionProvider.Get();
        var events = _eventRepository.GetEvents(eventDataRequest, sessionContext);
        for (var i = 0; i < events.Count; i++)
        {
            var item = events[i];
            if (item.OriginalId > 0)
            {
                var original = _eventRepository.GetEvent(item.OriginalId);
                if (original != null)
                {
                    events[i] = original;
                }
            }
        }

        // Only recurring events with a Recurring record contribute series ids. The null check on r
        // also drops null list entries.
        var linkedToRecurring = events
            .Where(x => x.Type != EventRecurringType.OneTime)
            .Where(r => r?.Recurring != null)
            .Select(x => x.Recurring.Id)
            .ToList();

        var exceptionsToSave = _eventExceptionRepository.GetByRecurringIds(linkedToRecurring);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("CalendarIds:{Join}, events.Count:{EventsCount}", string.Join(",", eventDataRequest.CalendarIds ?? new()), events.Count);
        }
        
        foreach (var item in events)
        {
            try
            {
                // Events without a uid are logged and left out, because a DAV object cannot be
                // addressed without one.
                if (string.IsNullOrEmpty(item.Uid))
                {
                    _logger.LogError("Event does not have uid {EventId}", item.Id);
                    continue;
                }

                // Every event is mapped at its own StartDate, unlike GetCalendarObject, which uses
                // the series start.
                result.Add(MapEvent(item, item.StartDate));

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Event added {EventId}; {EventStartDate}", item.Id, item.StartDate);
                }

                if (item.Type != EventRecurringType.OneTime)
                {
                    if (item.RecurringId.HasValue)
                    {
                        // Each series takes its exceptions from the batch loaded above, matched on
                        // FromRecurringId, so no extra query runs per event.
                        var exceptionsToSave1 = exceptionsToSave.Where(x => x.FromRecurringId == item.RecurringId.Value).ToList();
                        var exs = MapExceptions(exceptionsToSave1, item);

                        result.AddRange(exs);
                    }
                }
            }
            catch (Exception ex1)
            {
                _logger.LogError(ex1, "Can not return event because has a problem with event Id:{EventId} {EventUid};{EventDetail}", item.Id, item.Uid, item);
            }
        }
        
        return result.AsQueryable();
    }

    /// <summary>
    /// Turns exception records into override events for the series. Exceptions without a StartDate,
    /// and canceled ones, produce nothing. Those dates appear instead as EXDATE on the master
    /// through EventDetailToEventDav.
    /// </summary>
    private List<EventDav> MapExceptions(List<EventException> foundExceptions, EventDetail original)
    {
        var result = new List<EventDav>();
        foreach (var exception in foundExceptions)
        {
            if (exception.StartDate.HasValue)
            {
                var startDate = exception.StartDate.Value;
                var eventDetail = original;
                // A changed occurrence with its own detail row is mapped from that row and starts
                // at that row's StartDate.
                if (exception.DetailId != null && exception.Status != EventStatus.Canceled)
                {
                    var storageEventDetail = _eventRepository.GetEvent(exception.DetailId.Value);
                    if (storageEventDetail != null)
                    {
                        startDate = storageEventDetail.StartDate;
                        eventDetail = storageEventDetail;
                    }
                    else
                    {
                        exception.DetailId = null;
                        exception.Status = EventStatus.Canceled;
                        _eventExceptionRepository.Save(exception);
                        continue;
                    }
                }

                if (exception.Status != EventStatus.Canceled)
                {
                    var exRoot = MapEvent(eventDetail, startDate);
                    if (exRoot != null)
                    {
                        // The override keeps the occurrence's original date as RecurrenceId and
                        // the master's uid, even when it was mapped from a moved detail row. This
                        // lets clients pair it with the master.
                        exRoot.RecurrenceId = exception.StartDate.Value;
                        exRoot.UID = original.Uid;
                        if (exception.Status == EventStatus.Canceled)
                        {
                            exRoot.Status = Statuses.CANCELLED;
                        }
                        else
                        {
                            exRoot.ExDate = new List<DateTime>()
                            {
                                exception.StartDate.Value
                            };
                        }

                        result.Add(exRoot);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Deletes the whole event series for the uid. It returns silently when the user or calendar
    /// cannot be resolved, or when the user lacks Full access. Callers get no signal that nothing
    /// was deleted.
    /// </summary>
    public void DeleteObject(string calendarId, string uid, IUserInfo user)
    {
        var u = (user as DavUserInfo)?.User;
        if (u == null)
        {
            return;
        }

        var requestCalendar = _calendarService.Get(calendarId);
        if (requestCalendar == null)
        {
            return;
        }

        // Rights are checked on the calendar named in the request. DeleteMasterEvent receives only
        // the uid and the event session.
        var hasAccessRights = _calendarService.HasRightsCalendar(requestCalendar.Id, u, AccessType.Full);
        if (hasAccessRights)
        {
            using var sessionContext = _sessionProvider.Get();
            using var eventSession = _eventService.CreateSession(sessionContext, NotifyChannels.Email, u, EventSourceType.CalDav, null);
            _eventService.DeleteMasterEvent(uid, eventSession);
        }
    }
}
