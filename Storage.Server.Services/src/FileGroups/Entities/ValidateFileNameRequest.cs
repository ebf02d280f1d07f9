/*
 * Input to file-name validation: the user, the target directory as an id or an entity, the file
 * name, the API context and the checks to apply.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.FileGroups.Entities;

public sealed class ValidateFileNameRequest
{
    public User User { get; set; }

    public long? DirectoryId { get; set; }

    public DocumentDirectory Directory { get; set; }

    public string FileName { get; set; }

    /// <summary>
    /// Defaults to FileUploadChecks.All unless the caller sets something narrower.
    /// </summary>
    public FileUploadChecks Checks { get; set; } = FileUploadChecks.All;

    public ApiContext ApiContext { get; set; }
}
