/*
 * Builds a WebDAV response entry for a file. After the base element is built, it appends the given
 * content length, the given content type and an ETag computed from the last-modified time to the
 * prop block. ResourceType stays empty, which marks the entry as a non-collection.
 */
using System;
using System.Xml.Linq;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Dal;

namespace Storage.Server.Controllers.Models.WebDav;

public class WebDavFile : WebDavElement
{
    public XElement GetContentLength;
    public XElement GetContentType;
    public XElement GetETag;

    public WebDavFile(string path, DateTime creationDate, string name, DateTime lastModified, long contentLength, string contentType)
       : base(path, creationDate, name, lastModified)
    {
        GetContentLength = new XElement(Dav + "getcontentlength", contentLength);
        GetContentType = new XElement(Dav + "getcontenttype", contentType);
        XElement getETag = new XElement(Dav + "getetag", WebDavServiceUtils.GetEntityTag(lastModified));
        Prop.Add(GetContentLength, GetContentType, getETag);
    }
}
