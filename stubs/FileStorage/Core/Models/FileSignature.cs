// Stand-in for the outside FileStorage library (FileStorage.Core.Models), which no registry serves.
// What a file's leading bytes say about its type.
namespace FileStorage.Core.Models;

public sealed class FileSignature
{
    public FileSignature(string contentType, string extension)
    {
        ContentType = contentType;
        Extension = extension;
    }

    /// <summary>MIME type, for example "application/pdf".</summary>
    public string ContentType { get; }

    /// <summary>Usual extension with the dot, for example ".pdf".</summary>
    public string Extension { get; }
}
