/*
 * Builds a WebDAV response entry for a folder. On top of the base element, it marks the resource
 * type as a collection and appends three properties: a content length (8192 unless given), the
 * httpd/unix-directory content type and an ETag computed from the last-modified time.
 */
using Storage.Server.Controllers.Services.Impl;
using System;
using System.Xml.Linq;

namespace Storage.Server.Controllers.Models.WebDav;

public class WebDavCollection : WebDavElement
{
    public WebDavCollection(string path, DateTime creationDate, string name, DateTime lastModified, long contentLength = 8192)
        : base(path, creationDate, name, lastModified)
    {
        ResourceType.Add(new XElement(Dav + "collection"));
        XElement getContentLength = new XElement(Dav + "getcontentlength", contentLength);
        XElement getContentType = new XElement(Dav + "getcontenttype", "httpd/unix-directory");
        XElement getETag = new XElement(Dav + "getetag", WebDavServiceUtils.GetEntityTag(lastModified));
        Prop.Add(getContentLength, getContentType, getETag);
    }
}
