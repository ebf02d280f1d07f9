using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using System;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Controllers.Helpers;

/// <summary>
/// Streams the body through a callback instead of a buffer or stream held in memory.
/// </summary>
public sealed class FileCallbackResult : FileResult
{
    private readonly Func<Stream, Task> _callback;

    public FileCallbackResult(string contentType, Func<Stream, Task> callback) : base(contentType)
    {
        ArgumentNullException.ThrowIfNull(callback, nameof(callback));
        _callback = callback;
    }

    public async override Task ExecuteResultAsync(ActionContext context)
    {
        ArgumentNullException.ThrowIfNull(context, nameof(context));

        HttpResponse response = context.HttpContext.Response;

        // Content type and disposition must be set before the callback writes. The first write to
        // Body starts the response and sends the headers.
        response.ContentType = ContentType;
        if (!string.IsNullOrEmpty(FileDownloadName))
        {
            // From RFC 2183, Sec. 2.3:
            // The sender may want to suggest a filename to be used if the entity is
            // detached and stored in a separate file. If the receiving MUA writes
            // the entity to a file, the suggested filename should be used as a
            // basis for the actual filename, where possible.
            var contentDisposition = new ContentDispositionHeaderValue("attachment");
            // Sets both filename and filename*, so non-ASCII names survive.
            contentDisposition.SetHttpFileName(FileDownloadName);
            response.Headers[HeaderNames.ContentDisposition] = contentDisposition.ToString();
        }
        // The callback owns the body writes. Exceptions from it propagate to the pipeline.
        await _callback(response.Body);
    }
}
