/*
 * Converts calendar events between the CalDAV object model (EventDav, CalendarDav) and the storage
 * model (EventDetail, SaveEventRequest), in both directions. Incoming events go through
 * CalDavEventToEventDetail, which translates the recurrence rule, exception dates, organizer,
 * attendees and attachments. It resolves each e-mail address to a contact id through the address
 * book and caches the ids in a list shared for the call. Outgoing events go through
 * EventDetailToEventDav, which rebuilds the rule and attendee list, loading contacts through the
 * repository into a list the caller passes in. GetEventsGroups sorts a calendar's events by UID
 * before they are mapped.
 */
using System.Globalization;
using DevGroup.iCalendar;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Events;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Calendar = Storage.Server.Contracts.Entities.Calendar.Calendar;


namespace Storage.Server.Services.Impl.Events;

public sealed class CalDavMapperService : ICalDavMapperService
{
    private readonly IEventRepository _eventRepository;
    private readonly IAddressBookService _addressBookService;
    private readonly IContactRepository _contactRepository;
    private readonly ILogger _logger;
    private readonly ISessionProvider _sessionProvider;

    public CalDavMapperService(
        IEventRepository eventRepository,
        IContactRepository contactRepository,
        IAddressBookService addressBookService,
        ILogger<CalDavMapperService> logger,
        ISessionProvider sessionProvider)
    {
        _eventRepository = eventRepository;
        _addressBookService = addressBookService;
        _logger = logger;
        _sessionProvider = sessionProvider;
        _contactRepository = contactRepository;
    }

    /// <summary>
    /// Maps one incoming event to a save request and opens its own database session for the lookup.
    /// A null event gives null, but a null user or calendar throws. If the user already has an
    /// event with the same UID and recurrence date, its Id and SingleId are copied, so the save
    /// addresses that record rather than a new one.
    /// </summary>
    public SaveEventRequest MapEvent(EventDav dav, Calendar calendar, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(calendar);

        if (dav == null)
        {
            return null;
        }

        using var session = _sessionProvider.Get();
        var contactList = new List<Tuple<string, long>>();
        var detail = CalDavEventToEventDetail(dav, user, contactList, session);

        detail.CalendarId = calendar.Id;

        // object.Equals treats two nulls as equal, so a master event (no RECURRENCE-ID) matches
        // the stored master. An override matches only the stored instance with the same recurrence
        // date.
        var eventItem = _eventRepository.GetEvent(detail.Uid, user.Id, session)
            .FirstOrDefault(x => object.Equals(x.RecurrenceDt, dav.RecurrenceId));

        if (eventItem != null)
        {
            detail.Id = eventItem.Id;
            detail.SingleId = eventItem.SingleId;
        }

        // Event.Id takes SingleId, which keeps its default when no stored event matched.
        return new SaveEventRequest
        {
            User = user,
            Event = new Event
            {
                Id = detail.SingleId,
                Date = detail.StartDate,
                Details = detail
            },
            IsExternal = true
        };
    }
    
    /// <summary>
    /// Maps every event of one calendar object, sharing a single contact cache so each e-mail
    /// address is resolved once across all of them. Events with a RECURRENCE-ID go to
    /// RecurrenceInstances. Any other event becomes Main, and if there are several, the last one is
    /// kept.
    /// </summary>
    public CalDavTransformationResult CalDavToEventDetail(CalendarDav calendar, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(calendar);

        using var session = _sessionProvider.Get();
        
        var result = new CalDavTransformationResult();

        var contactList = new List<Tuple<string, long>>();

        foreach (var dav in calendar.Events)
        {
            var detail = CalDavEventToEventDetail(dav, user, contactList, session);
        
            if (dav.RecurrenceId != null)
            {
                result.RecurrenceInstances.Add(detail);
            }
            else
            {
                result.Main = detail;
            }
        }
        
        // A Uid that is already set is kept. Otherwise it comes from Main, or from the first
        // override when there is no master, e.g. overrides only, with UID "abc", give "abc".
        result.Uid ??= result.Main != null
            ? result.Main.Uid
            : result.RecurrenceInstances[0].Uid;

        return result;
    }

    /// <summary>
    /// The returned object is bound to this mapper, the user and the given session. The session is
    /// not disposed here.
    /// </summary>
    public IEventDavMappingSession GetEventDavToDetailsMappingSession(User user, ISessionContext session)
    {
        return new EventDavMappingSession(this, user, session);
    }

    public IEventDetailMappingSession GetEventDetailsMappingSession(User user, ISessionContext session)
    {
        return new EventDetailMappingSession(this, user, session);
    }

    /// <summary>
    /// Groups events by UID in input order, using a linear search of the groups for each event.
    /// Inside a group, a second master, or a second override with the same RecurrenceId value, sets
    /// Success to false and is dropped, and the group is still returned. Example: two masters with
    /// UID "x" give one group whose Main is the first of them and whose Success is false.
    /// </summary>
    public List<EventDavGroup> GetEventsGroups(CalendarDav calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);

        var groups = new List<EventDavGroup>();

        foreach (var @event in calendar.Events)
        {
            var group = groups.FirstOrDefault(x => x.Uid == @event.UID);

            if (group == null)
            {
                groups.Add(group = new EventDavGroup(@event.UID));
            }

            if (@event.RecurrenceId == null)
            {
                if (group.Main == null)
                {
                    group.Main = @event;
                }
                else
                {
                    group.Success = false;
                }
            }
            else if (group.Recurrences == null)
            {
                group.Recurrences = [@event];
            }
            else if (group.Recurrences.Exists(x => x.RecurrenceId!.Value == @event.RecurrenceId!.Value))
            {
                group.Success = false;
            }
            else
            {
                group.Recurrences.Add(@event);
            }
        }

        return groups;
    }

    /// <summary>
    /// Builds an EventDetail from one CalDAV event. dav.Start must be set, since .Value throws
    /// otherwise. contacts caches e-mail/contact-id pairs across calls, so the same list passed for
    /// several events avoids repeated address-book calls.
    /// </summary>
    internal EventDetail CalDavEventToEventDetail(EventDav dav, User user, List<Tuple<string, long>> contacts, ISessionContext session)
    {
        var start = dav.Start!.Value;

        var eventDetail = new EventDetail
        {
            StartDate = start,
            Description = dav.Description,
            DurationInSeconds = dav.End == null ? 3600 : (long)(dav.End.Value - start).TotalSeconds,
            IsAllDay = dav.StartDateWithoutTime,
            Name = dav.Summary,
            Address = dav.Location,
            OwnerId = user.Id,
            Uid = dav.UID,
            SourceType = EventSourceType.CalDav,
            Type = EventRecurringType.OneTime,
            Timestamp = dav.Created ?? DateTime.UtcNow,
            LastModificationDate = DateTime.UtcNow,
            Sequence = dav.Sequence,
            Comments = dav.Comments,
            RecurrenceDt = dav.RecurrenceId
        };

        // The rule is read only for master events; overrides keep the OneTime type and are
        // identified by RecurrenceDt instead.
        if (dav.RRule != null && dav.RecurrenceId == null)
        {
            var recurring = eventDetail.Recurring = new EventRecurring();

            var rule = dav.RRule;

            // Frequency must be set. A frequency not listed below leaves Type as OneTime even
            // though Recurring is still filled in.
            switch (rule.Frequency!.Value)
            {
                case Frequencies.Weekly:
                    eventDetail.Type = EventRecurringType.EachWeek;
                    break;
                case Frequencies.Yearly:
                    eventDetail.Type = EventRecurringType.EachYear;
                    break;
                case Frequencies.Monthly:
                    eventDetail.Type = EventRecurringType.EachMonth;
                    break;
                case Frequencies.Daily:
                    eventDetail.Type = EventRecurringType.EachDay;
                    break;
            }

            recurring.Count = rule.Count;
            recurring.StartDate = dav.Start;
            recurring.EndDate = rule.Until;
            recurring.Hours = start.Hour;
            recurring.Minutes = start.Minute;
            recurring.Seconds = start.Second;

            // A missing INTERVAL means every period. Only the first BYMONTHDAY and the first
            // BYMONTH value are kept.
            recurring.Interval = rule.Interval ?? 1;
            recurring.DayNumber = rule.ByMonthDay?.FirstOrDefault();
            recurring.MonthNumber = rule.ByMonth?.FirstOrDefault();
            
            // Each BYDAY entry is an optional minus sign and an optional single digit, followed by
            // a two-letter day code. "2TU" gives WeekNumber 2 and Tuesday, "-1FR" gives -1 and
            // Friday, and "-FR" also gives -1. WeekNumber is a single value, so the last prefixed
            // entry sets it, while the day codes are OR-ed together.
            if (rule.ByDay != null)
            {
                var daysOfWeek = DaysOfWeek.None;
                
                foreach (var dayStr in rule.ByDay)
                {
                    // Entries shorter than two characters are skipped.
                    if (dayStr.Length >= 2)
                    {
                        var offset = 0;
                        var ch = dayStr[0];

                        if (ch == '-')
                        {
                            ch = dayStr[1];

                            if (char.IsDigit(ch))
                            {
                                offset = 2;
                                recurring.WeekNumber = -(ch - '0');
                            }
                            else
                            {
                                offset = 1;
                                recurring.WeekNumber = -1;
                            }
                        }
                        else if (char.IsDigit(ch))
                        {
                            offset = 1;
                            recurring.WeekNumber = ch - '0';
                        }

                        // The day part is what follows the prefix; a code that matches none of the
                        // cases below adds no day.
                        var day = offset == 0 ? dayStr : dayStr[offset..];
                        
                        switch (day)
                        {
                            case "MO":
                                daysOfWeek |= DaysOfWeek.Monday;
                                break;
                            case "TU":
                                daysOfWeek |= DaysOfWeek.Tuesday;
                                break;
                            case "WE":
                                daysOfWeek |= DaysOfWeek.Wednesday;
                                break;
                            case "TH":
                                daysOfWeek |= DaysOfWeek.Thursday;
                                break;
                            case "FR":
                                daysOfWeek |= DaysOfWeek.Friday;
                                break;
                            case "SA":
                                daysOfWeek |= DaysOfWeek.Saturday;
                                break;
                            case "SU":
                                daysOfWeek |= DaysOfWeek.Sunday;
                                break;
                        }
                    }
                }

                // DayOfWeek is left unset when no entry gave a known day.
                if (daysOfWeek != DaysOfWeek.None)
                {
                    recurring.DayOfWeek = daysOfWeek;
                }
            }

            // Each EXDATE becomes a canceled, one-hour exception owned by the user, added to any
            // exceptions already present.
            if (dav.ExDate?.Count > 0)
            {
                eventDetail.Exceptions ??= [];
                
                foreach (var exDate in dav.ExDate)
                {
                    eventDetail.Exceptions.Add(
                        new EventException
                        {
                            StartDate = exDate,
                            EndDate = exDate.AddHours(1),
                            Status = EventStatus.Canceled,
                            OwnerId = user.Id
                        });
                }
            }
        }

        // GetContactId may create a contact in the address book for an organizer or attendee not
        // seen before in this call.
        var organizer = dav.Organizer;

        if (organizer != null)
        {
            eventDetail.OrganizerId = GetContactId(organizer.Email, organizer.Name, user, contacts);
        }

        eventDetail.Participants = [];

        // Every attendee becomes a contact participant, whatever its participation status.
        foreach (var attendee in dav.Attendees)
        {
            var contactId = GetContactId(attendee.Email, attendee.Name, user, contacts);
            
            eventDetail.Participants.Add(
                new EventParticipant
                {
                    AccessType = AccessType.None,
                    EntityType = EntityTypes.Contact,
                    EntityId = contactId
                });

            // Only accepted, declined and tentative statuses produce an attendance record; any
            // other status adds the participant without one.
            var type = attendee.PartStat switch
            {
                AttendeePartStat.Accepted => AttendingType.WillVisit,
                AttendeePartStat.Declined => AttendingType.NotVisit,
                AttendeePartStat.Tentative => AttendingType.Maybe,
                _ => (AttendingType?)null,
            };

            if (type == null)
            {
                continue;
            }

            var eventAttending = new EventAttending
            {
                ContactId = contactId,
                Type = type.Value,
                StartDate = eventDetail.StartDate
            };

            // One-time events get an attendance window of one hour from the start. Recurring
            // events leave EndDate unset.
            if (eventDetail.Type == EventRecurringType.OneTime)
            {
                eventAttending.EndDate = eventDetail.StartDate.AddHours(1);
            }

            eventDetail.Attendees ??= [];
                
            eventDetail.Attendees.Add(eventAttending);
        }
        
        // Only inline attachments with BASE64 encoding, VALUE=BINARY and decoded bytes are kept;
        // any other attachment is dropped. Each kept one is exposed as a MemoryStream over its
        // byte array.
        if (dav.Attachments.FastAny())
        {
            eventDetail.Attachments = [];

            foreach (var attach in dav.Attachments)
            {
                if (
                    !string.IsNullOrEmpty(attach.Encoding)
                    && attach.Encoding == "BASE64"
                    && !string.IsNullOrEmpty(attach.Value)
                    && attach.Value == "BINARY"
                    && attach.Binary != null)
                {
                    eventDetail.Attachments.Add(
                        new EmailMessageAttachment
                        {
                            FileName = attach.FileName,
                            MimeType = attach.FmtType,
                            Hash = attach.FileHash,
                            Stream = new MemoryStream(attach.Binary)
                        });
                }
            }
        }

        return eventDetail;
    }

    /// <summary>
    /// Builds a CalDAV event from a stored EventDetail. End is start plus DurationInSeconds, e.g.
    /// 10:00 plus 1800 gives 10:30, and a null IsAllDay counts as false for both date-only flags.
    /// contacts is a caller-supplied cache that GetContact extends with each contact it loads.
    /// </summary>
    internal EventDav EventDetailToEventDav(
        EventDetail eventDetail,
        User user,
        List<Contact> contacts,
        ISessionContext session)
    {
        var isAllDay = eventDetail.IsAllDay ?? false;

        var dav = new EventDav
        {
            Description = eventDetail.Description,
            End = eventDetail.StartDate.AddSeconds(eventDetail.DurationInSeconds),
            Start = eventDetail.StartDate,
            Location = eventDetail.Address,
            Created = eventDetail.Timestamp,
            LastModified = eventDetail.LastModificationDate,
            StartDateWithoutTime = isAllDay,
            EndDateWithoutTime = isAllDay,
            Summary = eventDetail.Name,
            UID = eventDetail.Uid,
            RecurrenceId = eventDetail.RecurrenceDt
        };

        // Any type other than OneTime needs Recurring to be non-null.
        if (eventDetail.Type != EventRecurringType.OneTime)
        {
            var recurring = eventDetail.Recurring;

            var rule = new Recurrence
            {
                Count = recurring.Count,
                Until = recurring.EndDate
            };

            // An Interval that is null, zero or negative is left out, which in iCalendar means an
            // interval of 1.
            if (recurring.Interval.HasValue && recurring.Interval > 0)
            {
                rule.Interval = recurring.Interval;
            }

            if (recurring.DayNumber.HasValue)
            {
                rule.ByMonthDay = [recurring.DayNumber.Value];
            }

            if (recurring.MonthNumber.HasValue)
            {
                rule.ByMonth = [recurring.MonthNumber.Value];
            }
            
            var byDays = new List<string>();
            
            // The week number is written in front of each day code, e.g. 2 with Tuesday gives "2TU"
            // and -1 with Friday gives "-1FR", the combined form the reader parses.
            
            var prefix = "";

            // The same prefix goes in front of every selected day, so WeekNumber 2 with Monday and
            // Wednesday gives "2MO" and "2WE", which the reader above folds back into one
            // WeekNumber.
            if (recurring.WeekNumber.HasValue)
            {
                prefix = recurring.WeekNumber.Value.ToString(CultureInfo.InvariantCulture);
            }
                
            if (recurring.DayOfWeek != null)
            {
                var daysOfWeek = recurring.DayOfWeek.Value;

                if (daysOfWeek.HasFlag(DaysOfWeek.Monday))
                {
                    byDays.Add(prefix + "MO");
                }
                
                if (daysOfWeek.HasFlag(DaysOfWeek.Tuesday))
                {
                    byDays.Add(prefix + "TU");
                }
                
                if (daysOfWeek.HasFlag(DaysOfWeek.Wednesday))
                {
                    byDays.Add(prefix + "WE");
                }
                
                if (daysOfWeek.HasFlag(DaysOfWeek.Thursday))
                {
                    byDays.Add(prefix + "TH");
                }

                if (daysOfWeek.HasFlag(DaysOfWeek.Friday))
                {
                    byDays.Add(prefix + "FR");
                }
                
                if (daysOfWeek.HasFlag(DaysOfWeek.Saturday))
                {
                    byDays.Add(prefix + "SA");
                }
                
                if (daysOfWeek.HasFlag(DaysOfWeek.Sunday))
                {
                    byDays.Add(prefix + "SU");
                }
            }

            // OneTime never gets here. A type not listed leaves Frequency unset.
            switch (eventDetail.Type)
            {
                case EventRecurringType.EachWeek:
                    rule.Frequency = Frequencies.Weekly;
                    break;
                case EventRecurringType.EachYear:
                    rule.Frequency = Frequencies.Yearly;
                    break;
                case EventRecurringType.EachMonth:
                    rule.Frequency = Frequencies.Monthly;
                    break;
                case EventRecurringType.EachDay:
                    rule.Frequency = Frequencies.Daily;
                    break;
            }
            
            if (byDays.FastAny())
            {
                rule.ByDay = byDays.ToArray();
            }
            
            dav.RRule = rule;
            
            // Only deleted or canceled exceptions that have a start date become EXDATE values;
            // every other exception is not written.
            if (eventDetail.Exceptions != null)
            {
                foreach (var exception in eventDetail.Exceptions)
                {
                    if (!exception.IsDeletedOrCanceled)
                    {
                        continue;
                    }

                    if (exception.StartDate == null)
                    {
                        continue;
                    }
                        
                    dav.ExDate ??= [];
                    dav.ExDate.Add(exception.StartDate.Value);
                }
            }
        }
        
        // Participants whose contact cannot be found in the cache or the repository are skipped.
        if (eventDetail.Participants.FastAny())
        {
            foreach (var participant in eventDetail.Participants)
            {
                var contact = GetContact(participant.EntityId, user, contacts, session);

                if (contact == null)
                {
                    continue;
                }

                var attendee = new Attendee
                {
                    Email = contact.Email,
                    Name = contact.GetFullName(),
                    CuType = CalendarUseType.Individual
                };

                if (eventDetail.Attendees != null)
                {
                    // An attendance record counts only if its start equals the event start, so for
                    // a recurring event only a record for the first occurrence sets PARTSTAT. Both
                    // WillVisit and VisitAll map to Accepted.
                    var attending = eventDetail.Attendees.FirstOrDefault(x => x.ContactId == participant.EntityId && x.StartDate.HasValue && x.StartDate.Value == eventDetail.StartDate);

                    if (attending != null)
                    {
                        switch (attending.Type)
                        {
                            case AttendingType.WillVisit:
                            case AttendingType.VisitAll:
                                attendee.PartStat = AttendeePartStat.Accepted;
                                break;
                            case AttendingType.NotVisit:
                                attendee.PartStat = AttendeePartStat.Declined;
                                break;
                            case AttendingType.Maybe:
                                attendee.PartStat = AttendeePartStat.Tentative;
                                break;
                        }
                    }
                }

                dav.Attendees ??= [];

                dav.Attendees.Add(attendee);
            }
        }

        return dav;
    }

    /// <summary>
    /// Looks up the address in the cache with an exact, case-sensitive match. On a miss it calls
    /// EnsureContact and caches the returned id, so two attendees with the same address cause one
    /// address-book call.
    /// </summary>
    private long GetContactId(string email, string name, User user, List<Tuple<string, long>> list)
    {
        var tuple = list.FirstOrDefault(x => x.Item1 == email);
        
        if (tuple == null)
        {
            var id = _addressBookService.EnsureContact(new Contact { Email = email, FullName = name }, user);

            list.Add(tuple = new Tuple<string, long>(email, id));
        }

        return tuple.Item2;
    }

    /// <summary>
    /// Returns a contact from the cache, or else from the repository, adding it to the cache. A
    /// missing contact is not cached, so the same id is queried again each time it appears.
    /// </summary>
    private Contact GetContact(long id, User user, List<Contact> list, ISessionContext session)
    {
        var contact = list.FirstOrDefault(x => x.Id == id);

        if (contact == null)
        {
            contact = _contactRepository.Get(id, session);
            
            if (contact != null)
            {                
                list.Add(contact);
            }
        }

        return contact;
    }
}
