/*
 * Binds a CalDavMapperService to one user and session so CalDAV events can be mapped to
 * EventDetail again and again. The same _contacts list is passed to every mapping call, so
 * whatever the mapper adds to it lasts for the life of this session object. MapMasterEvent maps a
 * group's main event and attaches each recurrence that has a RecurrenceId as an exception.
 */
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Services.Events;
using DevGroup.iCalendar;
using DevGroup.iCalendar.Components;

namespace Storage.Server.Services.Impl.Events;

internal sealed class EventDavMappingSession : IEventDavMappingSession
{
    private readonly CalDavMapperService _service;
    private readonly User _user;
    private readonly ISessionContext _session;
    private readonly List<Tuple<string, long>> _contacts = new();

    public EventDavMappingSession(CalDavMapperService service, User user, ISessionContext session)
    {
        _service = service;
        _user = user;
        _session = session;
    }

    public EventDetail MapEvent(EventDav calendarEvent)
        => _service.CalDavEventToEventDetail(calendarEvent, _user, _contacts, _session);

    public EventDetail MapMasterEvent(EventDavGroup group)
    {
        var detail = MapEvent(group.Main);

        if (group.Recurrences?.Count > 0)
        {
            detail.Exceptions ??= new List<EventException>();

            foreach (var exception in group.Recurrences)
            {
                // Recurrences without a RecurrenceId are skipped.
                if (exception.RecurrenceId.HasValue)
                {
                    // Each exception is stored as Canceled for one hour from its recurrence id, so
                    // 14:00 gives 14:00 to 15:00. The mapped override is its Detail and the
                    // session user is its owner.
                    detail.Exceptions.Add(new EventException
                    {
                        Status = EventStatus.Canceled,
                        StartDate = exception.RecurrenceId,
                        EndDate = exception.RecurrenceId.Value.AddHours(1),
                        Detail = MapEvent(exception),
                        OwnerId = _user.Id
                    });
                }
            }
        }

        return detail;
    }
}
