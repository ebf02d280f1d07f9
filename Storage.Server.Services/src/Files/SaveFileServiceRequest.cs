/*
 * Input for saving a file: the entity, content stream, storage id or name, user, API context and
 * upload checks. Unlike ValidateFileNameRequest, Checks has no initializer, so it starts at the
 * enum's zero value.
 */
using System.IO;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.Files;

public sealed class SaveFileServiceRequest
{
    public FileEntity Item { get; set; }

    public Stream Stream { get; set; }

    public long? StorageId { get; set; }

    public bool SkipSaveLocalStorage { get; set; }

    public User User { get; set; }

    public FileUploadChecks Checks { get; set; }

    public ApiContext ApiContext { get; set; }

    public string StorageName { get; set; }
}
