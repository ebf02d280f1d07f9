// Stand-in for DevGroup.iCalendar (not served by any registry): the application's calendars behind the CalDAV server.
using DevGroup.iCalendar.Components;

namespace DevGroup.iCalendar.CalDav.Server.Interfaces;

/// <summary>
/// Storage side of the CalDAV server, implemented by the application. Calendars are addressed by their
/// ID (uid), objects by their UID.
/// </summary>
public interface ICalDavRepository
{
    IQueryable<ICalendarInfo> GetCalendars(IUserInfo user);

    ICalendarInfo CreateCalendar(string id, string name, IUserInfo user);

    ICalendarInfo GetCalendarById(string id, IUserInfo user);

    /// <summary>The master event and its overridden instances that share the uid.</summary>
    List<ICalendarObject> GetObjectByUid(string calendarId, string uid, IUserInfo user);

    List<ICalDavCalendar> Get(IUserInfo user);

    List<ICalDavCalendar> GetMain(IUserInfo user);

    string GetIcs(long eventId);

    List<ICalendarObject> GetObject(string uid, long ownerId);

    /// <summary>Stores the events of a PUT body; returns the new change mark.</summary>
    string SaveEvent(string calendarId, CalendarDav @event, IUserInfo user);

    string SaveToDo(string calendarId, CalendarDav todo, IUserInfo user);

    Tuple<string, DateTime> Save(string calendarId, CalendarDav @event, IUserInfo user);

    IQueryable<ICalendarObject> GetObjectsByFilter(ICalendarInfo calendar, DevGroup.iCalendar.FilterDav.FilterDav filter, IUserInfo user);

    /// <summary>Objects removed since time (ticks).</summary>
    List<EventDeleted> GetDeletedObjects(ICalendarInfo calendar, long time, IUserInfo user);

    /// <summary>All objects of the calendar (UID and LastModified at least); null calendar means all of the user's.</summary>
    IQueryable<ICalendarObject> GetObjects(ICalendarInfo calendar, IUserInfo user);

    void DeleteObject(string calendarId, string uid, IUserInfo user);
}
