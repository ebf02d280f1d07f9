// Stand-in for DevGroup.iCalendar (not served by any registry): the 207 Multi-Status body of PROPFIND and REPORT.
using System.Net;
using System.Xml.Linq;

namespace DevGroup.iCalendar.CalDav.Server.Models;

/// <summary>
/// Collects DAV:response elements: found properties in a 200 propstat, missing ones in a 404 propstat.
/// </summary>
public class DavMultiStatus
{
    private static readonly XNamespace D = DavNamespaces.Dav;
    private readonly XElement _root;

    public DavMultiStatus()
    {
        _root = new XElement(D + "multistatus",
            new XAttribute(XNamespace.Xmlns + "d", DavNamespaces.Dav.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "cal", DavNamespaces.CalDav.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "cs", DavNamespaces.CalendarServer.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "ical", DavNamespaces.AppleIcal.NamespaceName));
    }

    public int Count { get; private set; }

    public void AddResponse(string href, IEnumerable<XElement> found, IEnumerable<XName> notFound)
    {
        var response = new XElement(D + "response", new XElement(D + "href", href));
        var foundList = found.ToList();
        var missing = notFound.ToList();
        if (foundList.Count > 0 || missing.Count == 0)
        {
            response.Add(new XElement(D + "propstat", new XElement(D + "prop", foundList), StatusElement(HttpStatusCode.OK)));
        }

        if (missing.Count > 0)
        {
            response.Add(new XElement(D + "propstat", new XElement(D + "prop", missing.Select(n => new XElement(n))), StatusElement(HttpStatusCode.NotFound)));
        }

        _root.Add(response);
        Count++;
    }

    /// <summary>A response with a bare status, e.g. 404 for a deleted or unknown href.</summary>
    public void AddStatus(string href, HttpStatusCode status)
    {
        _root.Add(new XElement(D + "response", new XElement(D + "href", href), StatusElement(status)));
        Count++;
    }

    public string SyncToken { get; set; }

    public DavActionResult ToResult()
    {
        var root = new XElement(_root);
        if (!string.IsNullOrEmpty(SyncToken))
        {
            root.Add(new XElement(D + "sync-token", SyncToken));
        }

        return new DavActionResult
        {
            Status = HttpStatusCode.MultiStatus,
            Content = new XDocument(new XDeclaration("1.0", "utf-8", null), root),
            ContentType = "application/xml; charset=utf-8",
        };
    }

    private static XElement StatusElement(HttpStatusCode status) =>
        new(D + "status", $"HTTP/1.1 {(int)status} {ReasonPhrase(status)}");

    private static string ReasonPhrase(HttpStatusCode status) => status switch
    {
        HttpStatusCode.OK => "OK",
        HttpStatusCode.NotFound => "Not Found",
        HttpStatusCode.Forbidden => "Forbidden",
        _ => status.ToString(),
    };
}
