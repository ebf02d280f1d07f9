/*
 * Serves images for an HTML-to-OpenXml conversion from an in-memory map of attachment containers
 * instead of the network. FetchAsync pulls a numeric id from the request URI, looks it up in the
 * map given to the constructor, and returns a fresh copy of that container's stream. The map is
 * only read here.
 */
using HtmlToOpenXml.IO;
using Storage.Server.Contracts.Entities.Projects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HtmlToOpenXml;

internal sealed class CustomWebRequest : IWebRequest
{
    /// <summary>
    /// Keyed by the id parsed from image URLs. The reference is kept, so entries the caller adds
    /// later are visible here.
    /// </summary>
    readonly Dictionary<long, ProjectAttachmentContainer> _attachmentContainers;

    internal CustomWebRequest(Dictionary<long, ProjectAttachmentContainer> attachmentContainers)
    {
        _attachmentContainers = attachmentContainers;
    }

    long ExtractImageIdFromUrl(string url)
    {
        // Takes the first digits after "Id=", so ".../file?Id=42&x=1" gives 42. No match gives 0,
        // and more than 19 digits makes long.Parse throw.
        var match = Regex.Match(url, @"Id=(\d+)");
        if (!match.Success)
        {
            return 0;
        }

        return long.Parse(match.Groups[1].Value);
    }

    #region Implementation of IWebRequest

    /// <summary>
    /// Checks if the specified protocol is supported.
    /// </summary>
    /// <param name="protocol">The protocol.</param>
    /// <returns><c>true</c> if the specified protocol is supported; <c>false</c> otherwise</returns>
    public bool SupportsProtocol(string protocol)
    {
        return protocol.Equals("http", StringComparison.OrdinalIgnoreCase) ||
               protocol.Equals("https", StringComparison.OrdinalIgnoreCase) ||
               protocol.Equals("file", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fetches the resource asynchronously using the request information.
    /// </summary>
    /// <param name="requestUri">The request URI.</param>
    /// <returns>The fetched resource</returns>
    public async Task<Resource> FetchAsync(Uri requestUri, CancellationToken cancellationToken)
    {
        try
        {
            var imageId = ExtractImageIdFromUrl(requestUri.ToString());

            if (_attachmentContainers.TryGetValue(imageId, out var image))
            {
                var stream = new MemoryStream();
                // The copy starts from the source's current position. Rewinding the source
                // afterwards lets the same attachment be embedded again by a later request.
                await image.Stream.CopyToAsync(stream, cancellationToken);
                stream.Position = 0;
                
                image.Stream.Position = 0;

                return new Resource
                {                    
                    Content = stream,
                    StatusCode = HttpStatusCode.OK
                };
            }
        }
        catch
        {
        }
        
        // Unknown ids and any exception both end here, with an empty body that is still marked OK.
        return new Resource { StatusCode = HttpStatusCode.OK, Content = new MemoryStream() };
    }

    #endregion
}
