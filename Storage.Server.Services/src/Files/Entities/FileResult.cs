/*
 * Result of fetching a file: the content stream, the file data model, and the external folder and
 * file ids.
 */
using System.IO;

namespace Storage.Server.Services.Files.Entities;

public sealed class FileResult
{
    public Stream Stream { get; set; }

    public FileDataModel File { get; set; }

    public string ExternalFolderId { get; set; }

    public string ExternalId { get; set; }
}
