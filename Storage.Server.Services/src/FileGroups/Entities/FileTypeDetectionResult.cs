/*
 * Pairs a detected MIME type with a flag saying whether that detection is reliable.
 */
namespace Storage.Server.Services.FileGroups.Entities;

public sealed class FileTypeDetectionResult
{
    public string MimeType { get; set; }

    public bool IsReliable { get; set; }
}
