// Stand-in for DevGroup.iCalendar (not served by any registry): where the CalDAV server is reached.
namespace DevGroup.iCalendar.CalDav.Server.Interfaces;

/// <summary>
/// Url is the public address of the server; RoutePrefix the path the CalDAV routes live under ("api/v1/caldav").
/// </summary>
public interface ICalDavSettings
{
    string Url { get; }

    string RoutePrefix { get; }
}
