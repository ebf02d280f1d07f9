/*
 * Maps in the reverse direction, turning EventDetail into EventDav for one bound user and session.
 * The same contact list is passed to every Map call, so whatever the mapper stores there is kept
 * for the life of this session object.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Services.Events;
using DevGroup.iCalendar.Components;

namespace Storage.Server.Services.Impl.Events;

internal sealed class EventDetailMappingSession : IEventDetailMappingSession
{
    private readonly CalDavMapperService _service;
    private readonly User _user;
    private readonly ISessionContext _session;
    private readonly List<Contact> _contacts = new();

    public EventDetailMappingSession(CalDavMapperService service, User user, ISessionContext session)
    {
        _service = service;
        _user = user;
        _session = session;
    }

    public EventDav Map(EventDetail detail)
        => _service.EventDetailToEventDav(detail, _user, _contacts, _session);
}
