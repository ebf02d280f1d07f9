/*
 * Checks and queues a PST-archive job that pairs a stored file with a mailbox folder.
 * EnqueuePstExport validates the request and checks read access to the file. It then resolves the
 * mailbox and its owner through ResolveUserEmail, checks write access to the mailbox, and picks
 * the folder through ResolveTargetFolder. Only after all of that does it save an in-progress
 * UserTask and publish an ExportPstArchiveMessage that carries the saved task. Every check fails
 * with an ApiException before anything is stored, so a rejected request leaves no task behind.
 */
using System.Globalization;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using MimeKit;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Models.Email;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Files;
using Storage.Server.Services.Users;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// Every property is nullable, so a consumer has to check which values were actually supplied.
/// </summary>
public sealed class CreateDocumentRequest
{
    public long? DirectoryId { get; set; }

    public string? Name { get; set; }

    public string? MimeType { get; set; }

    public LinkItem? AccessByLink { get; set; }

    public string? Uid { get; set; }
}

public sealed class EmailExportService : IEmailExportService
{
    private readonly IEmailService _emailService;
    private readonly IUserEmailService _userEmailService;
    private readonly IEmailFolderService _emailFolderService;
    private readonly IUserService _userService;
    private readonly IFileService _fileService;
    private readonly IAccessRightsService _accessRightsService;
    private readonly ISingleRmqBus _bus;
    private readonly ITaskRepository _taskRepository;

    public EmailExportService(
        IEmailService emailService,
        IEmailFolderService emailFolderService,
        IUserService userService,
        IFileService fileService,
        IAccessRightsService accessRightsService,
        ISingleRmqBus bus,
        ITaskRepository taskRepository,
        IUserEmailService userEmailService)
    {
        _emailService = emailService;
        _emailFolderService = emailFolderService;
        _userService = userService;
        _fileService = fileService;
        _accessRightsService = accessRightsService;
        _bus = bus;
        _taskRepository = taskRepository;
        _userEmailService = userEmailService;
    }

    /// <summary>
    /// The checks run in a fixed order: request shape, then the file, then the mailbox, then the
    /// folder. A null currentUser raises ArgumentNullException rather than an ApiException, unlike
    /// every other failure here.
    /// </summary>
    public UserTask EnqueuePstExport(User currentUser, ExportPstArchiveRequest request)
    {
        ArgumentNullException.ThrowIfNull(currentUser);

        if (request == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Request can not be null or empty");
        }

        if (request.FileId <= 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "FileId is required");
        }

        // A request needs at least one mailbox selector; when both are given, ResolveUserEmail
        // uses UserEmailId and ignores Email.
        if (!request.UserEmailId.HasValue && string.IsNullOrWhiteSpace(request.Email))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Email or UserEmailId is required");
        }

        var fileInfo = _fileService.GetFileInfo(request.FileId);
        if (fileInfo == null)
        {
            throw new ApiException(ApiStatusCode.NotFoundInDb, "File not found");
        }

        // Read access is granted to super admins, to the file owner, or through an explicit Read
        // right. Because of short-circuiting, HasRights is queried only when the first two checks
        // fail.
        if (!currentUser.IsSuperAdmin()
            && fileInfo.OwnerId != currentUser.Id
            && !_accessRightsService.HasRights(
                request.FileId,
                currentUser,
                EntityTypes.File,
                AccessType.Read))
        {
            throw new ApiException(ApiStatusCode.Forbidden, "Access denied to file");
        }

        var userEmail = ResolveUserEmail(currentUser, request, out var ownerUser);
        if (userEmail == null)
        {
            throw new ApiException(ApiStatusCode.NotFoundInDb, "Mailbox not found");
        }

        if (ownerUser == null)
        {
            throw new ApiException(ApiStatusCode.NotFoundInDb, "Mailbox owner not found");
        }

        // Write rights on the mailbox are required on top of file access; ResolveUserEmail's
        // lookup by id does not check rights itself, so this is where that path is guarded.
        if (!currentUser.IsSuperAdmin()
            && !_emailService.HasRights(userEmail.Id, currentUser, AccessType.Write))
        {
            throw new ApiException(ApiStatusCode.Forbidden, "Access denied to mailbox");
        }

        // The folder is resolved before the task is saved, so a missing folder, or one from
        // another mailbox, throws without storing a task.
        var folder = ResolveTargetFolder(request, userEmail, ownerUser);

        // Json keeps the raw request values plus the resolved mailbox id. Its FolderId can
        // therefore be null, while the message below carries the id of the folder that was
        // actually chosen, such as the Inbox.
        var userTask = new UserTask
        {
            OwnerId = currentUser.Id,
            UserId = currentUser.Id,
            Status = UserTaskStatus.InProgress,
            Type = UserTaskType.ExportPstArchive,
            Json = JsonConvert.SerializeObject(new
            {
                request.FileId,
                request.FolderId,
                request.UserEmailId,
                request.Email,
                targetUserEmailId = userEmail.Id
            })
        };

        // The reassignment matters: the message is built from the saved task, whose Id becomes the
        // correlation id.
        userTask = _taskRepository.Save(userTask);

        var message = new ExportPstArchiveMessage
        {
            FileId = request.FileId,
            FolderId = folder.Id,
            UserEmailId = userEmail.Id,
            OwnerUserId = ownerUser.Id,
            InitiatorUserId = currentUser.Id,
            CorrelationId = userTask.Id.ToString(CultureInfo.InvariantCulture),
            Task = userTask
        };

        _bus.Publish(message);
        return userTask;
    }
    
    /// <summary>
    /// Tries three lookups in turn. First it takes any mailbox by id, then a mailbox shared with
    /// the current user whose address matches case-insensitively, and finally, for super admins
    /// only, a mailbox of the user registered under that address. It returns null whenever a step
    /// finds nothing, and ownerUser is set only when a mailbox is returned.
    /// </summary>
    private Storage.Server.Dal.Emails.Entities.UserEmail? ResolveUserEmail(User currentUser, ExportPstArchiveRequest request, out User? ownerUser)
    {
        ownerUser = null;

        if (request.UserEmailId.HasValue)
        {
            var ownedEmail = _userEmailService.GetUserEmail(request.UserEmailId.Value);
            if (ownedEmail == null)
            {
                return null;
            }

            ownerUser = _userService.Get(ownedEmail.UserId);

            if (ownerUser == null)
            {
                return null;
            }

            return ownedEmail;
        }

        // An address that is blank or unparseable-and-blank normalizes to null and ends the
        // lookup.
        var normalizedEmail = NormalizeEmail(request.Email);
        if (string.IsNullOrEmpty(normalizedEmail))
        {
            return null;
        }

        var sharedMailbox = _userEmailService.GetSharedEmails(currentUser)
            .FirstOrDefault(x => string.Equals(x.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase));

        if (sharedMailbox != null)
        {
            ownerUser = _userService.Get(sharedMailbox.UserId);

            if (ownerUser == null)
            {
                return null;
            }

            return sharedMailbox;
        }

        // A non-admin can reach a mailbox by address only through the shared list above.
        if (!currentUser.IsSuperAdmin())
        {
            return null;
        }

        var targetUser = _userService.GetByEmail(normalizedEmail);
        if (targetUser == null)
        {
            return null;
        }

        var mailbox = _userEmailService.GetUserEmails(targetUser, false)
            .FirstOrDefault(x => string.Equals(x.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase));

        ownerUser = mailbox != null ? targetUser : null;
        return mailbox;
    }

    /// <summary>
    /// An explicit folder must be readable with Write access for the mailbox owner and must belong
    /// to the resolved mailbox; without FolderId, the mailbox's Inbox special folder is used.
    /// </summary>
    private EmailFolder ResolveTargetFolder(ExportPstArchiveRequest request, Storage.Server.Dal.Emails.Entities.UserEmail userEmail, User ownerUser)
    {
        if (request.FolderId.HasValue)
        {
            // Rights are evaluated for ownerUser, not for the caller, because the caller's mailbox
            // rights were already checked.
            var folder = _emailFolderService.GetFolder(request.FolderId.Value, ownerUser, AccessType.Write);
            if (folder == null)
            {
                throw new ApiException(ApiStatusCode.NotFoundInDb, "Folder not found");
            }

            if (folder.UserEmailId != userEmail.Id)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Folder does not belong to the selected mailbox");
            }

            return folder;
        }

        var inbox = _emailFolderService.GetSpecialFolder(userEmail.Id, EmailFolderType.Inbox);
        if (inbox == null)
        {
            throw new ApiException(ApiStatusCode.NotFoundInDb, "Inbox folder not found");
        }

        return inbox;
    }

    /// <summary>
    /// Accepts display-name forms. For example, input like "  Name &lt;addr&gt;  " parses to the
    /// bare address "addr". If MimeKit cannot parse the text, or yields an empty address, the raw
    /// input is returned trimmed.
    /// </summary>
    private static string? NormalizeEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        if (MailboxAddress.TryParse(email, out var mailboxAddress)
            && !string.IsNullOrWhiteSpace(mailboxAddress.Address))
        {
            return mailboxAddress.Address.Trim();
        }

        return email.Trim();
    }
}
