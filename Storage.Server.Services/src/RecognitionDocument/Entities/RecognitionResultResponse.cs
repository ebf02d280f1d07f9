using System.IO;

namespace Storage.Server.Services.RecognitionDocument.Entities;

/// <summary>
/// Output of a finished recognition: the file content and its media type.
/// </summary>
public sealed class RecognitionResultResponse
{
    /// <summary>
    /// File content, read from the start.
    /// </summary>
    public Stream Stream { get; set; }

    /// <summary>
    /// Media type of the content, e.g. "application/pdf".
    /// </summary>
    public string ContentType { get; set; }
}
