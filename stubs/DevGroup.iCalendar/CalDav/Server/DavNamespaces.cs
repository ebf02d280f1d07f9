// Stand-in for DevGroup.iCalendar (not served by any registry): XML namespaces of WebDAV/CalDAV.
using System.Xml.Linq;

namespace DevGroup.iCalendar.CalDav.Server;

/// <summary>XML namespaces used in CalDAV requests and responses.</summary>
public static class DavNamespaces
{
    public static readonly XNamespace Dav = "DAV:";
    public static readonly XNamespace CalDav = "urn:ietf:params:xml:ns:caldav";
    public static readonly XNamespace CalendarServer = "http://calendarserver.org/ns/";
    public static readonly XNamespace AppleIcal = "http://apple.com/ns/ical/";

    /// <summary>Compliance classes sent in the DAV header.</summary>
    public const string ComplianceClasses = "1, 3, calendar-access, extended-mkcol";
}
