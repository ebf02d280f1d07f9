// Stand-in for DevGroup.CardDav (not served by any registry): XML namespaces of WebDAV/CardDAV.
using System.Xml.Linq;

namespace DevGroup.CardDav.Model;

/// <summary>XML namespaces used in CardDAV requests and responses (RFC 6352).</summary>
public static class CardDavNamespaces
{
    public static readonly XNamespace Dav = "DAV:";
    public static readonly XNamespace CardDav = "urn:ietf:params:xml:ns:carddav";
    public static readonly XNamespace CalendarServer = "http://calendarserver.org/ns/";
    public static readonly XNamespace AppleIcal = "http://apple.com/ns/ical/";

    /// <summary>Compliance classes sent in the DAV header.</summary>
    public const string ComplianceClasses = "1, 3, addressbook";
}
