/*
 * Input for building a file preview: the source stream, the file entity, the file path, and an
 * optional height and width.
 */
using System.IO;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.FilePreview;

public sealed class FilePreviewServiceRequest
{
    public Stream OriginalStream { get; set; }

    public FileEntity FileInfo { get; set; }

    public string FilePath { get; set; }

    public int? Height { get; set; }

    public int? Width { get; set; }
}
