/*
 * Extends the CalDAV repository with calendar item export for a DAV user and with parsing of an
 * ICS stream into a SaveEventRequest.
 */
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Services.Impl.Events;

public interface IDavCalendarService : ICalDavRepository
{
    string GetCalendarItems(string id, DavUserInfo davUserInfo);
    
    SaveEventRequest GetRequestFromIcs(Stream ics, Contracts.Models.User user);
}
