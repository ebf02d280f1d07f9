// Stand-in for DevGroup.iCalendar (not served by any registry): the CalDAV protocol handler the controller calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DevGroup.iCalendar.CalDav.Server.Interfaces;

/// <summary>
/// Answers the CalDAV methods (RFC 4791 / RFC 4918 / RFC 6578) for one user. Ids are calendar ids (path segments).
/// </summary>
public interface ICalDavLocalService
{
    /// <summary>When true, MKCALENDAR is refused.</summary>
    bool DisallowMakeCalendar { get; }

    /// <summary>A 401 challenge when there is no user, otherwise null.</summary>
    ActionResult CheckNeedAuthentication(IUserInfo user);

    ActionResult OptionsData(HttpRequest request, IUserInfo user);

    /// <summary>PROPFIND on a calendar (id) or, with an empty id, on the user's principal.</summary>
    ActionResult PropFindData(string id, HttpRequest request, IUserInfo user);

    /// <summary>PROPFIND on the calendar home: the home and, at Depth 1, every calendar.</summary>
    ActionResult PropFindDataCalendars(HttpRequest request, IUserInfo user);

    /// <summary>calendar-multiget, calendar-query and sync-collection reports.</summary>
    ActionResult ReportData(string id, HttpRequest request, IUserInfo user);

    ActionResult DeleteData(string calendarId, string objectUid, IUserInfo user);

    ActionResult PutData(string calendarId, string objectUid, HttpRequest request, IUserInfo user);

    ActionResult MakeCalendar(string id, HttpRequest request, IUserInfo user);

    /// <summary>GET of one object (uid set) or of the whole calendar.</summary>
    ActionResult Get(string id, string uid, HttpResponse response, IUserInfo user);
}
