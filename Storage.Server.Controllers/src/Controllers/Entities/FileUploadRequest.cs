/*
 * Request shapes for copying documents, uploading a single file, and listing file names for a
 * directory. FileUploadRequest carries the file as an IFormFile, so it binds from form data rather
 * than JSON. Its targets (a document id, a directory id or uid, and a directory type) are all
 * nullable.
 */
using Storage.Server.Common.Validation;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Entities;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class DocumentCopyRequestModel
{
    public List<long> Ids { get; set; }

    public string Name { get; set; }
    
    public long? ToDirectoryId {  get; set; }

    public long? FileId { get; set; }
}

public sealed class FileUploadRequest
{
    public long? DocumentId { get; set; }

    public long? DirectoryId { get; set; }
    
    public string? DirectoryUid { get; set; }

    public DirectoryType? DirectoryType { get; set; }

    public FileAccessModifier? FileAccessModifier { get; set; }

    public IFormFile File { get; set; }

    public string Password { get; set; }
}

public sealed class ForbiddenUploadExtensionsRequest
{
    /// <summary>
    /// Declares a limit of 10,000 for FileNames; nothing in this class checks it.
    /// </summary>
    public const int MaxFileNames = 10_000;

    public long DirectoryId { get; set; }

    public List<string> FileNames { get; set; }
}
