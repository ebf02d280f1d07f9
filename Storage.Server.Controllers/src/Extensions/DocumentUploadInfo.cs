namespace Storage.Server.Controllers.Extensions;

using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;

/// <summary>
/// Where and how an uploaded file is stored: the target directory (given directly, by type or
/// through a shared link), an existing document to add a version to, and the name.
/// </summary>
public sealed class DocumentUploadInfo
{
    /// <summary>Target directories; the first one receives the file.</summary>
    public long[] Directories { get; set; }

    /// <summary>Special directory of the user (My documents, ...) used when no directory is given.</summary>
    public DirectoryType? DirectoryType { get; set; }

    /// <summary>Existing document the upload becomes a new version of.</summary>
    public long? DocumentId { get; set; }

    /// <summary>File name; null keeps the name the file came with.</summary>
    public string Name { get; set; }

    /// <summary>Shared link the upload is made through (anonymous or external uploads).</summary>
    public LinkItem AccessByLink { get; set; }

    /// <summary>Device of an upload made through a shared link.</summary>
    public Device Device { get; set; }

    public ApiContext ApiContext { get; set; }

    /// <summary>Roles the uploaded document is shared with.</summary>
    public long[] RoleIds { get; set; }

    /// <summary>Users the uploaded document is shared with.</summary>
    public long[] UserIds { get; set; }

    /// <summary>
    /// The directory the file goes to: the first of <see cref="Directories"/>. Without one the
    /// upload is refused with BadRequest.
    /// </summary>
    public long Validate()
    {
        var directoryId = Directories?.FirstOrDefault(x => x > 0) ?? 0;
        if (directoryId <= 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Directory for upload is not set");
        }

        return directoryId;
    }
}
