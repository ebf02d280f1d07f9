// Stand-in for the outside library HtmlToOpenXml (not served by any package registry): the contract through which
// the converter fetches the resources (images) that the HTML refers to.

using System;
using System.Threading;
using System.Threading.Tasks;

namespace HtmlToOpenXml.IO;

/// <summary>Fetches the resources an HTML document refers to.</summary>
public interface IWebRequest
{
    /// <summary>Whether resources of this URI scheme (http, https, file, ...) can be fetched.</summary>
    bool SupportsProtocol(string protocol);

    /// <summary>Fetches the resource at <paramref name="requestUri"/>.</summary>
    Task<Resource> FetchAsync(Uri requestUri, CancellationToken cancellationToken);
}
