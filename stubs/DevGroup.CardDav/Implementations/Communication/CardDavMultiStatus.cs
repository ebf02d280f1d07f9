// Stand-in for DevGroup.CardDav (not served by any registry): the 207 Multi-Status body of PROPFIND and REPORT.
using System.Net;
using System.Xml.Linq;
using DevGroup.CardDav.Model;

namespace DevGroup.CardDav.Implementations.Communication;

/// <summary>
/// Collects DAV:response elements: found properties in a 200 propstat, missing ones in a 404 propstat.
/// </summary>
public sealed class CardDavMultiStatus
{
    private static readonly XNamespace D = CardDavNamespaces.Dav;
    private readonly XElement _root = new(D + "multistatus",
        new XAttribute(XNamespace.Xmlns + "d", CardDavNamespaces.Dav.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "card", CardDavNamespaces.CardDav.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "cs", CardDavNamespaces.CalendarServer.NamespaceName));

    public void AddResponse(string href, IEnumerable<XElement> found, IEnumerable<XName> notFound)
    {
        var response = new XElement(D + "response", new XElement(D + "href", href));
        var foundList = found.ToList();
        var missing = notFound.ToList();
        if (foundList.Count > 0 || missing.Count == 0)
        {
            response.Add(new XElement(D + "propstat", new XElement(D + "prop", foundList), new XElement(D + "status", "HTTP/1.1 200 OK")));
        }

        if (missing.Count > 0)
        {
            response.Add(new XElement(D + "propstat", new XElement(D + "prop", missing.Select(n => new XElement(n))), new XElement(D + "status", "HTTP/1.1 404 Not Found")));
        }

        _root.Add(response);
    }

    public void AddStatus(string href, HttpStatusCode status) =>
        _root.Add(new XElement(D + "response", new XElement(D + "href", href), new XElement(D + "status", $"HTTP/1.1 {(int)status} {status}")));

    public CardDavResult ToResult() => new()
    {
        Status = HttpStatusCode.MultiStatus,
        Content = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(_root)),
        ContentType = "application/xml; charset=utf-8",
    };
}
