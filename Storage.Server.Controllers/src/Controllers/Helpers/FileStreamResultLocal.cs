using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Controllers.Helpers;

/// <summary>
/// A file stream answer that is either saved by the client (attachment) or shown by it (inline);
/// an inline answer with a file name still tells the client the name.
/// </summary>
public class FileStreamResultLocal : FileStreamResult
{
    public FileStreamResultLocal(Stream fileStream, string contentType, bool isAttachment)
        : base(fileStream, contentType)
    {
        IsAttachment = isAttachment;
    }

    /// <summary>True when the client is to save the file rather than show it.</summary>
    public bool IsAttachment { get; set; }

    public override Task ExecuteResultAsync(ActionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (IsAttachment || string.IsNullOrEmpty(FileDownloadName))
        {
            return base.ExecuteResultAsync(context);
        }

        // The base result always writes "attachment" for a named file, so an inline one writes
        // its own header and hands on without the name.
        var disposition = new ContentDispositionHeaderValue("inline");
        disposition.SetHttpFileName(FileDownloadName);
        context.HttpContext.Response.Headers[HeaderNames.ContentDisposition] = disposition.ToString();
        FileDownloadName = string.Empty;

        return base.ExecuteResultAsync(context);
    }
}
