/*
 * Implements HtmlToOpenXml's IWebRequest so that image fetches during conversion are answered from
 * an in-memory dictionary of attachment containers, never from the network. FetchAsync pulls a
 * numeric id out of the request URI, looks it up and returns a fresh copy of that attachment's
 * stream. A missing id or any error yields an empty response with status OK.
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

namespace Storage.Server.Services.Impl.Projects;

internal sealed class CustomWebRequest : IWebRequest
{
    private readonly Dictionary<long, ProjectAttachmentContainer> _attachmentContainers;

    internal CustomWebRequest(Dictionary<long, ProjectAttachmentContainer> attachmentContainers)
    {
        _attachmentContainers = attachmentContainers;
    }

    /// <summary>
    /// Takes the digits after the first "Id=" anywhere in the URL, so "...?Id=42" gives 42. No
    /// match gives 0, and an id too large for long makes long.Parse throw, which FetchAsync
    /// catches.
    /// </summary>
    private long ExtractImageIdFromUrl(string url)
    {
        Match match = Regex.Match(url, @"Id=(\d+)");
        if (!match.Success)
            return 0;

        // Преобразуем в long
        return long.Parse(match.Groups[1].Value);
    }

    public bool SupportsProtocol(string protocol)
    {
        return protocol.Equals("http", StringComparison.OrdinalIgnoreCase)
            || protocol.Equals("https", StringComparison.OrdinalIgnoreCase)
            || protocol.Equals("file", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<Resource> FetchAsync(Uri requestUri, CancellationToken cancellationToken)
    {
        try
        {
            long key = ExtractImageIdFromUrl(requestUri.ToString());
            if (_attachmentContainers.TryGetValue(key, out ProjectAttachmentContainer? image))
            {
                MemoryStream memory = new MemoryStream();
                await image.Stream.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
                memory.Position = 0;
                // Rewinds the shared source stream so that the next fetch of the same id copies
                // from the start.
                image.Stream.Position = 0;

                return new Resource
                {
                    Content = memory,
                    StatusCode = HttpStatusCode.OK
                };
            }
        }
        catch
        {

        }

        return new Resource
        {
            StatusCode = HttpStatusCode.OK,
            Content = new MemoryStream()
        };
    }
}
