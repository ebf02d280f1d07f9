/*
 * Maps WebDAV operations onto an IWebDavRepository and turns each result into either a DAV
 * multistatus XML document or an action result. Each public method wraps the caller in
 * DavUserInfo, makes one repository call and formats what comes back. Listings split the request
 * path into segments and rebuild each child href under the fixed endpoint prefix. Not-found cases
 * become a DAV response element carrying a 404 status inside a 207 multistatus body. The only
 * state is readonly and set at construction, so no call order is required between methods.
 */
using System.IO;
using System.Net;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Models.WebDav;
using Storage.Server.Services.Documents.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Services.Impl.Events;

namespace Storage.Server.Controllers.Services;

public sealed class WebDavService : IWebDavService
{
    private readonly IWebDavRepository _webDavRepository;
    private readonly ILogger _logger;

    private readonly XNamespace davNs = WebDavElement.Dav;
    /// <summary>
    /// Prefix for every href built by DirectoryToCollection and FileToWebDavFile; request paths are
    /// appended after it.
    /// </summary>
    private readonly string _defaultWebDavEndpoint = "/api/v1/webdav";

    public WebDavService(ILoggerFactory loggerFactory, IWebDavRepository webDavRepository)
    {
        _webDavRepository = webDavRepository;
        _logger = loggerFactory.CreateLogger<WebDavService>();
    }
    
    /// <summary>
    /// Trims slashes and splits the path; for "/a/b/" it returns ["a","b"] and sets Like to "b" and
    /// RequestedPath to [a,b]. A null, empty or whitespace path returns null and leaves dirRequest
    /// untouched, which the builders below must tolerate.
    /// </summary>
    private static string[] GetPathElements(string path,
        DocumentDirectoryRequest dirRequest)
    {
        path = path?.Trim('/');

        string[] elements = null!;
        string last = null!;

        if (!string.IsNullOrWhiteSpace(path))
        {
            elements = path.Split('/');
            if (elements.FastAny())
            {
                last = elements[elements.Length - 1];
                if (last != string.Empty)
                {
                    dirRequest.Like = last;
                    dirRequest.RequestedPath = elements.ToList();
                }
            }
        }

        return elements;
    }
    
    /// <summary>
    /// Creates a collection through the repository and reports it in a multistatus body: a 200
    /// response when the repository returns an item, otherwise a 404 response. The href is the path
    /// exactly as received, not prefixed or encoded.
    /// </summary>
    public XDocument MkCol(string path, User user)
    {
        var multiStatus = new XElement(
            davNs + "multistatus",
            new XAttribute(XNamespace.Xmlns + "d", davNs),
            new XAttribute(XNamespace.Xmlns + "ns0d",
                "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/")
        );

        var dirRequest = new DocumentDirectoryRequest
        {
            User = user
        };

        GetPathElements(path, dirRequest);

        var last = _webDavRepository.MkCol(path, DavUserInfo.Create(user));

        if (last != null)
        {
            var ns = XNamespace.Get("DAV:");

            var elementProp = new XElement(ns + "status", "HTTP/1.1 200 OK");
            var status = new XElement(ns + "propstat", elementProp);
            var href = new XElement(ns + "href", path);

            multiStatus.Add(new XElement(ns + "response", href, status));
        }
        else
        {
            var status = GetNotFoundXElement(path);

            multiStatus.Add(status);
        }

        var xdoc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            multiStatus
        );
        return xdoc;
    }
    
    public WebDavFoundItem GetLastElement(string path, User user)
    {
        return _webDavRepository.GetLastElement(path, DavUserInfo.Create(user));
    }
    
    /// <summary>
    /// A document found at the path wins over directories. If neither a document nor any directory
    /// comes back, the result is a multistatus with no response elements.
    /// </summary>
    public XDocument GetWebDavItem(string path, User user, string host)
    {
        var multiStatus = CreateMultiStatus();

        var resp = _webDavRepository.GetWebDavItem(path, DavUserInfo.Create(user));
        
        var dirRequest = new DocumentDirectoryRequest
        {
            User = user
        };

        var elements = GetPathElements(path, dirRequest);
        if (resp.Document != null)
        {
            multiStatus.Add(FileToWebDavFile(resp.Document, host, elements));
        }
        else if (resp.DocumentDirectories.FastAny())
        {
            FillNoramlFolder(multiStatus, resp.DocumentDirectories, host, elements);
        }

        var xdoc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            multiStatus
        );


        return xdoc;
    }
    
    /// <summary>
    /// Returns the repository's result as-is when the path is non-blank and the result is non-null.
    /// A blank path skips the repository entirely and, like a null result, yields a 207 whose
    /// single response carries 404 for the path.
    /// </summary>
    public IActionResult GetFileData(string path, User user, string host)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            var data = _webDavRepository.GetFileData(path, DavUserInfo.Create(user));
            if (data != null)
            {
                return data;
            }
        }

        var multiStatus = new XElement(
            davNs + "multistatus",
            new XAttribute(XNamespace.Xmlns + "d", davNs));

        multiStatus.Add(GetNotFoundXElement(path));

        var xdoc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            multiStatus
        );

        return new WebDavResult
        {
            StatusCode = HttpStatusCode.MultiStatus,
            Content = xdoc
        };
    }

    /// <summary>
    /// Always answers 200 OK with an encoded Location once the repository call returns; any
    /// exception it throws propagates unchanged.
    /// </summary>
    public IActionResult Delete(string path, User user)
    {
        _webDavRepository.Delete(path, DavUserInfo.Create(user));
        return new WebDavResult
        {
            Headers = new Dictionary<string, string>
            {
                { "Location", HttpUtility.UrlPathEncode(path) }
            },
            StatusCode = HttpStatusCode.OK
        };
    }
    
    /// <summary>
    /// Answers 201 Created, passing the repository's ETag and the encoded path back as headers.
    /// </summary>
    public IActionResult WriteFileData(string path, User user, string host, Stream stream)
    {
        var etag = _webDavRepository.WriteFileData(path, DavUserInfo.Create(user), stream);
        return new WebDavResult
        {
            Headers = new Dictionary<string, string>
            {
                { "Location", HttpUtility.UrlPathEncode(path) },
                {
                    "ETag", etag
                }
            },
            StatusCode = HttpStatusCode.Created
        };
    }
    
    public IActionResult Copy(string pathFrom, string pathTo, bool overwrite, User user, string host, ApiContext context = null)
    {
        // If clint is Word@macOS, the url from path may contain percent encoding.
        // No need to decode the url from Windows client http request, but Apple need.
        // Remove percent encoded strings for all client types.
        pathFrom = HttpUtility.UrlDecode(pathFrom?.Replace("+", "%2B"));
        pathTo = HttpUtility.UrlDecode(pathTo?.Replace("+", "%2B"));
        
        // The target's directory is resolved before copying, so a missing target stops the call
        // with an ApiException and no copy is attempted.
        var directory = GetLastElement(pathTo, user).Directory;

        if (directory == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + pathTo);
        }

        // A true result from the repository produces a 207 multistatus holding a 201 response for
        // the target. Otherwise the result is a CreatedResult carrying the resolved directory.
        if (_webDavRepository.Copy(pathFrom, pathTo, overwrite, DavUserInfo.Create(user)))
        {
            var href = new XElement(davNs + "href", pathTo);
            var status = new XElement(davNs + "status", "HTTP/1.1 201 Created");
            var response = new XElement(davNs + "response", href, status);

            var multiStatus = CreateMultiStatus();
            multiStatus.Add(response);

            var xdoc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                multiStatus
            );
            
            return new WebDavResult
            {
                StatusCode = HttpStatusCode.MultiStatus,
                Content = xdoc
            };
        }

        return new CreatedResult(HttpUtility.UrlPathEncode(pathTo), directory);
    }

    /// <summary>
    /// When the item is not found, the 404 refers to the source path. Otherwise the created result
    /// carries the document if one exists, else the directory, at the encoded target path.
    /// </summary>
    public IActionResult Rename(string pathFrom, string pathTo, User user, string host)
    {
        var found = _webDavRepository.Rename(pathFrom, pathTo, DavUserInfo.Create(user));
        if (!found.Found)
        {
            return GetNotFoundMulty(pathFrom);
        }

        var dir = found.Directory;
        var doc = found.Document;
        if (doc != null)
        {
            return new CreatedResult(HttpUtility.UrlPathEncode(pathTo), doc);
        }

        return new CreatedResult(HttpUtility.UrlPathEncode(pathTo), dir);
    }

    private IActionResult GetNotFoundMulty(string pathFrom)
    {
        var multiStatus = new XElement(
            davNs + "multistatus",
            new XAttribute(XNamespace.Xmlns + "d", davNs));

        multiStatus.Add(GetNotFoundXElement(pathFrom));

        var xdoc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            multiStatus
        );

        return new WebDavResult
        {
            StatusCode = HttpStatusCode.MultiStatus,
            Content = xdoc
        };
    }

    /// <summary>
    /// Builds the href from the segments plus the directory name with a trailing slash. Segments
    /// ["a","b"] and name "c" give "/api/v1/webdav/a/b/c/", while no segments give
    /// "/api/v1/webdav/c/". Missing dates fall back to the local current time.
    /// </summary>
    private XElement DirectoryToCollection(WebDavItemInfo directory, string host, string[] path)
    {
        var pathStr = string.Empty;
        if (path.FastAny())
        {
            pathStr = string.Join('/', path) + "/";
        }

        var href = HttpUtility.UrlPathEncode($"{_defaultWebDavEndpoint}/{pathStr}{directory.Name}/");
        var webDavCollection = new WebDavCollection(
            href: href,
            creationDate: directory.CreationDate ?? DateTime.Now,
            displayName: directory.Name,
            lastModified: directory.LastModified ?? DateTime.Now,
            contentLength: directory.Size
        );

        return webDavCollection.AsXml();
    }
    
    /// <summary>
    /// Segments ["a"] and file "x.txt" give the href "/api/v1/webdav/a/x.txt", and a null path
    /// gives "/api/v1/webdav/x.txt". A null file yields a 404 response whose href is the joined
    /// segments alone.
    /// </summary>
    private XElement FileToWebDavFile(WebDavItemInfo file, string host, string[] path)
    {
        var pathStr = string.Empty;
        var fileName = string.Empty;
        if (path != null)
        {
            pathStr = string.Join('/', path) + "/";
            fileName = HttpUtility.UrlPathEncode("/" + pathStr);
        }

        if (file != null)
        {
            fileName = HttpUtility.UrlPathEncode("/" + pathStr + file.Name);
        }

        if (file != null)
        {
            var webDavFile = new WebDavFile(
                href: _defaultWebDavEndpoint + fileName,
                creationDate: file.CreationDate ?? DateTime.Now,
                displayName: file.Name,
                lastModified: file.LastModified ?? DateTime.Now,
                contentLength: file.Size,
                file.ContentType);

            return webDavFile.AsXml();
        }

        return GetNotFoundXElement(pathStr);
    }
    
    /// <summary>
    /// The response uses the "DAV:" namespace directly and nests the 404 status inside propstat,
    /// the same shape MkCol uses for its 200 case.
    /// </summary>
    private static XElement GetNotFoundXElement(string pathToFile)
    {
        XNamespace ns = XNamespace.Get("DAV:");

        var elementProp = new XElement(ns + "status", "HTTP/1.1 404 Not Found");
        var status = new XElement(ns + "propstat", elementProp);
        var href = new XElement(ns + "href", pathToFile);

        var element = new XElement(ns + "response", href, status);

        return element;
    }
    
    /// <summary>
    /// Adds one collection entry per directory, all placed under the same path segments.
    /// </summary>
    private void FillRootFolder(XElement multiStatus, List<WebDavItemInfo> directoryInfo, string host,
        string[] pathElements)
    {
        foreach (var dir in directoryInfo)
        {
            multiStatus.Add(DirectoryToCollection(dir, host, pathElements));
        }
    }

    /// <summary>
    /// Treats the first item as the requested directory itself and the rest as ignored unless the
    /// path is empty. With no segments, every item is listed as a top-level collection.
    /// </summary>
    private void FillNoramlFolder(XElement multiStatus, List<WebDavItemInfo> directoryInfo, string host,
        string[] pathElements)
    {
        var info = directoryInfo.FirstOrDefault();

        if (info == null)
        {
            return;
        }

        if (!pathElements.FastAny())
        {
            foreach (var dir in directoryInfo)
            {
                multiStatus.Add(DirectoryToCollection(dir, host, pathElements));
            }

            return;
        }

        // The requested directory's own entry uses the parent segments because
        // DirectoryToCollection appends the name. For path ["a","b"] and name "b", dropping "b"
        // gives "/api/v1/webdav/a/b/" rather than ".../a/b/b/".
        var newPathElements = pathElements;
        if (pathElements != null)
        {
            newPathElements = pathElements.Take(pathElements.Length - 1).ToArray();
        }

        multiStatus.Add(DirectoryToCollection(info, host, newPathElements));

        // Children and files sit inside the requested directory, so they keep the full segment
        // list, for example "/api/v1/webdav/a/b/child/".
        if (info.Children != null)
        {
            foreach (var child in info.Children)
            {
                multiStatus.Add(DirectoryToCollection(child, host, pathElements));
            }
        }

        if (info.Files != null)
        {
            foreach (var file in info.Files)
            {
                multiStatus.Add(FileToWebDavFile(file, host, pathElements));
            }
        }
    }
    
    /// <summary>
    /// Returns an empty multistatus root that maps the "d" prefix to the DAV namespace and also
    /// declares the "ns0d" prefix; callers add response elements to it.
    /// </summary>
    private XElement CreateMultiStatus()
    {
        var multiStatus = new XElement(
            davNs + "multistatus",
            new XAttribute(XNamespace.Xmlns + "d", davNs),
            new XAttribute(XNamespace.Xmlns + "ns0d",
                "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/")
        );
        return multiStatus;
    }
}
