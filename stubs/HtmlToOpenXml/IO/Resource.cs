// Stand-in for the outside library HtmlToOpenXml (not served by any package registry): a fetched resource.

using System.IO;
using System.Net;

namespace HtmlToOpenXml.IO;

/// <summary>A resource fetched by an <see cref="IWebRequest"/>.</summary>
public class Resource
{
    /// <summary>The content of the resource; null or empty when nothing was fetched.</summary>
    public Stream Content { get; set; }

    /// <summary>The status of the fetch.</summary>
    public HttpStatusCode StatusCode { get; set; }
}
