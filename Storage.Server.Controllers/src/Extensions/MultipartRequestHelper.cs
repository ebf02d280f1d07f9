namespace Storage.Server.Controllers.Extensions;

using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files.Entities;

/// <summary>
/// Reads a file sent as multipart/form-data straight from the request body, without the form
/// model binding (so a large file is not buffered by MVC first).
/// </summary>
public static class MultipartRequestHelper
{
    private const int MemoryLimit = 1024 * 1024;

    /// <summary>
    /// The first file section of the body: its content (in a seekable stream positioned at 0,
    /// kept in memory up to 1 MB and in a temporary file beyond that, deleted when the stream is
    /// closed) with its name, type and size. Null, with a model error, when the request is no
    /// multipart request or holds no file; the caller disposes the stream.
    /// </summary>
    public static FileResult Multipart(this HttpRequest request, ModelStateDictionary modelState)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!MediaTypeHeaderValue.TryParse(request.ContentType, out var contentType)
            || !contentType.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            modelState?.AddModelError("File", "The request is not multipart/form-data");
            return null;
        }

        var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
        if (string.IsNullOrWhiteSpace(boundary))
        {
            modelState?.AddModelError("File", "The multipart boundary is missing");
            return null;
        }

        var reader = new MultipartReader(boundary, request.Body);
        MultipartSection section;
        while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null)
        {
            if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition)
                || !disposition.DispositionType.Equals("form-data")
                || (string.IsNullOrEmpty(disposition.FileName.Value) && string.IsNullOrEmpty(disposition.FileNameStar.Value)))
            {
                continue;
            }

            var stream = CopyToSeekable(section.Body);
            var name = HeaderUtilities.RemoveQuotes(disposition.FileNameStar.HasValue ? disposition.FileNameStar : disposition.FileName).Value;
            return new FileResult
            {
                Stream = stream,
                File = new FileDataModel
                {
                    Name = Path.GetFileName(name),
                    MimeType = string.IsNullOrWhiteSpace(section.ContentType) ? "application/octet-stream" : section.ContentType,
                    Size = stream.Length,
                    Timestamp = DateTime.UtcNow,
                    AccessModifier = FileAccessModifier.Private
                }
            };
        }

        modelState?.AddModelError("File", "The request holds no file");
        return null;
    }

    /// <summary>
    /// Reads the first file section like <see cref="Multipart"/> and hands its content and
    /// description to <paramref name="handler"/>; the content stream is closed afterwards.
    /// Returns the file description, or null (with a model error) when the request holds no file.
    /// </summary>
    public static FileResult MultipartSecond(this HttpRequest request, ModelStateDictionary modelState, Action<Stream, FileResult> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);

        var file = request.Multipart(modelState);
        if (file == null)
        {
            return null;
        }

        using (var stream = file.Stream)
        {
            handler(stream, file);
        }

        return file;
    }

    private static Stream CopyToSeekable(Stream body)
    {
        var memory = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        // The request body allows no synchronous reads, so each read is awaited here.
        while ((read = body.ReadAsync(buffer, 0, buffer.Length).GetAwaiter().GetResult()) > 0)
        {
            memory.Write(buffer, 0, read);
            if (memory.Length > MemoryLimit)
            {
                var file = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None,
                    81920, FileOptions.DeleteOnClose);
                memory.Position = 0;
                memory.CopyTo(file);
                body.CopyToAsync(file).GetAwaiter().GetResult();
                file.Position = 0;
                return file;
            }
        }

        memory.Position = 0;
        return memory;
    }
}
