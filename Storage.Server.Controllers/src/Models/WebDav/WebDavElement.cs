/*
 * Builds the XML for one DAV:response entry: an href and a single propstat holding a prop block
 * and a fixed 200 status. The constructor fills prop with the display name, the creation and
 * modification dates, an empty resource type, exclusive and shared write lock entries, and an
 * empty lock discovery. It then nests prop inside propstat, and propstat inside response. The
 * public fields expose these pieces so subclasses can append to Prop or ResourceType after the
 * base constructor runs.
 */
using System.Xml.Linq;

namespace Storage.Server.Controllers.Models.WebDav;

using System;

public class WebDavElement
{
    /// <summary>
    /// A writable static, so reassigning it changes the namespace of every element built
    /// afterwards.
    /// </summary>
    public static XNamespace Dav = "DAV:";

    public XElement Response;
    public XElement Href;
    public XElement PropStat;
    public XElement Prop;
    public XElement Status;
    public XElement CreationDate;
    public XElement DisplayName;
    public XElement GetLastModified;
    public XElement ResourceType;
    public XElement SupportedLock;
    public XElement LockDiscovery;

    public WebDavElement(string path, DateTime creationDate, string name, DateTime lastModified)
    {
        XElement cloudName = new XElement(Dav + "author", string.Empty);
        XElement cloudInfo = new XElement(Dav + "bigbox", string.Empty);
        DisplayName = new XElement(Dav + "displayname", name);
        // The "R" format gives RFC 1123 text, which the dt attribute labels. It does not convert
        // to UTC, so the DateTime passed in decides the time shown.
        CreationDate = new XElement(Dav + "creationdate", creationDate.ToString("R"), new XAttribute("dt", "dateTime.rfc1123"));
        GetLastModified = new XElement(Dav + "getlastmodified", lastModified.ToString("R"), new XAttribute("dt", "dateTime.rfc1123"));
        ResourceType = new XElement(Dav + "resourcetype");
        SupportedLock = new XElement(Dav + "supportedlock",
            new XElement(Dav + "lockentry",
                new XElement(Dav + "lockscope", new XElement(Dav + "exclusive")),
                new XElement(Dav + "locktype", new XElement(Dav + "write"))
            ),
            new XElement(Dav + "lockentry",
                new XElement(Dav + "lockscope", new XElement(Dav + "shared")),
                new XElement(Dav + "locktype", new XElement(Dav + "write"))
            )
        );
        LockDiscovery = new XElement(Dav + "lockdiscovery");
        Prop = new XElement(Dav + "prop",
           cloudName,
           cloudInfo,
           DisplayName,
           CreationDate,
           GetLastModified,
           ResourceType,
           SupportedLock,
           LockDiscovery
        );
        Status = new XElement(Dav + "status", "HTTP/1.1 200 OK");
        PropStat = new XElement(Dav + "propstat",
           Prop,
           Status
        );
        Href = new XElement(Dav + "href", path);
        Response = new XElement(Dav + "response",
           Href,
           PropStat
        );
    }

    public override string ToString()
    {
        return Response.ToString();
    }

    /// <summary>
    /// Returns the live Response element rather than a copy, so later changes to the fields show up
    /// in it.
    /// </summary>
    public XElement AsXml()
    {
        return Response;
    }
}
