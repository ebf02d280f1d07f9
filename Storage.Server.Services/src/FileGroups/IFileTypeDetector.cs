/*
 * Detects a file's type from its content stream and returns a FileTypeDetectionResult.
 */
using System.IO;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.FileGroups
{
    public interface IFileTypeDetector
    {
        FileTypeDetectionResult Detect(Stream stream);
    }
}
