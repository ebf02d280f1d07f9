/*
 * Validates file names and uploads against file groups; ValidateUpload also receives the content
 * stream, and GetForbiddenExtensions checks many names in one call.
 */
using System.Collections.Generic;
using System.IO;
using Storage.Server.Services.FileGroups.Entities;
namespace Storage.Server.Services.FileGroups
{
    public interface IFileGroupValidationService
    {
        FileGroupValidationResult ValidateFileName(ValidateFileNameRequest request, string fileName);
        FileGroupValidationResult ValidateUpload(ValidateFileNameRequest request, string fileName, Stream stream);
        List<string> GetForbiddenExtensions(ValidateFileNameRequest request, IEnumerable<string> fileNames);
    }
}
