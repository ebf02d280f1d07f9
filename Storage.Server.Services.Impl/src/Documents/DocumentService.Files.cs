/*
 * Normalises an uploaded file's metadata and stores it through the file service. The name is
 * HTML-decoded and written back into the incoming model. The owner comes from the user, or from
 * the device as a negative id when there is no user. The MIME type is settled in stages: the
 * supplied type, a guess from the name, an rtf alias, a name retry for octet-stream, and finally
 * detection from the stream content. The entity is stored read-only with its size taken from the
 * stream length, and the entity returned by the file service replaces the local one.
 */
using System.Net;

using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService
{
    /// <inheritdoc/>
    public FileEntity SaveFile(FileResult fileResult, FileAccessModifier modifier, User? user, Device? device,
                               long? directoryId, FileUploadChecks checks = FileUploadChecks.None,
                               ApiContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(fileResult, nameof(fileResult));

        FileDataModel file = fileResult.File;

        // The decoded name is used for MIME guessing, the length check and the entity.
        var name = WebUtility.HtmlDecode(file.Name);
        file.Name = name;

        // A positive owner already on the model is kept when a user is present.
        if (user != null && file.OwnerId <= 0)
        {
            file.OwnerId = user.Id;
        }
        // Device owners are stored negated, e.g. device 42 gives OwnerId -42, and this overrides
        // any owner already on the model.
        if (user == null && device != null)
        {
            file.OwnerId = -device.Id;
        }

        string? mimeType = file.MimeType;

        if (string.IsNullOrEmpty(mimeType))
        {
            mimeType = FileMimeType.GetMimeType(name);
        }

        // The text/rtf alias is stored as application/rtf.
        if (mimeType == "text/rtf")
        {
            mimeType = "application/rtf";
        }
        else if (mimeType == "application/octet-stream")
        {
            // An explicit octet-stream is treated as unknown and guessed again from the name.
            mimeType = FileMimeType.GetMimeType(name);
        }

        if (string.IsNullOrEmpty(mimeType) || mimeType == "application/octet-stream")
        {
            // Content detection runs only when the type is still empty or octet-stream; a null
            // detection keeps the previous value.
            mimeType = DetectMimeType(fileResult.Stream) ?? mimeType;
        }

        // The length check runs after MIME resolution, and a null name passes it.
        if (name?.Length > 500) throw new ApiException(ApiStatusCode.BadRequest, $"File name too long {name.Length}");

        // Description is set to the same decoded name as Name.
        var item = new FileEntity
        {
            Id = file.Id,
            Name = name,
            MimeType = mimeType,
            OwnerId = file.OwnerId,
            Size = fileResult.Stream.Length,
            Description = name,
            AccessModifier = (int)modifier,
            Status = FileStatus.Readonly,
            DirectoryId = directoryId
        };

        item = _fileService.Save(new SaveFileServiceRequest { Item = item,
                                                              Stream = fileResult.Stream,
                                                              User = user,
                                                              ApiContext = context ?? user?.ApiContext,
                                                              Checks = checks});
        return item;
    }
}
