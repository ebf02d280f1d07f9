// Stand-in for DevGroup.iCalendar (not served by any registry): a resource that answers PROPFIND/REPORT properties.
using System.Xml.Linq;

namespace DevGroup.iCalendar.CalDav.Server.WebDav.Interfaces;

/// <summary>
/// A WebDAV resource: its href, the properties sent for allprop, and the value of one property
/// (null when the resource does not have it).
/// </summary>
public interface IDavResource
{
    string Href { get; }

    IEnumerable<XName> DefaultProperties { get; }

    XElement GetProperty(XName name);
}
