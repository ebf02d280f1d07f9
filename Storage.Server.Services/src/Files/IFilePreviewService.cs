/*
 * Builds a preview stream from a file's original stream and its stored FileEntity record.
 */
using System.IO;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Files
{
    public interface IFilePreviewService
    {
        Stream CreateFilePreview(Stream originalStream, FileEntity fileInfo);
    }
}
