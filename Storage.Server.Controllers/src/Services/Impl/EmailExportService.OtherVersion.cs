/*
 * Validates and queues a request to export a PST archive file into a mailbox folder.
 * EnqueuePstExport checks the request, the caller's read access to the file and write access to
 * the mailbox. It then resolves the mailbox, its owner and the target folder, saves a user task,
 * and publishes a bus message that carries the task. Every check runs before the task is saved, so
 * a rejected request leaves no task and sends no message.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Models.Email;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Files;
using Storage.Server.Services.Users;
using Bsa.Msa.RabbitMq.Core.Interfaces;

namespace Storage.Server.Controllers.Services.Impl;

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
    /// Validation happens in a fixed order: request shape, file existence, file access, mailbox,
    /// mailbox rights, folder. The caller gets the first failure as an ApiException with a
    /// NotFound, Forbidden or InvalidArgument code.
    /// </summary>
    public UserTask EnqueuePstExport(User currentUser, ExportPstArchiveRequest request)
    {
        ArgumentNullException.ThrowIfNull(currentUser);

        if (request == null)
        {
            throw new ApiException(ApiStatusCode.InvalidArgument, "Request can not be null or empty");
        }

        if (request.FileId <= 0)
        {
            throw new ApiException(ApiStatusCode.InvalidArgument, "FileId is required");
        }

        if (request.UserEmailId == null && string.IsNullOrWhiteSpace(request.Email))
        {
            throw new ApiException(ApiStatusCode.InvalidArgument, "Email or UserEmailId is required");
        }

        var file = _fileService.GetFileInfo(request.FileId);
        if (file == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "File not found");
        }

        // Super admins and the file's owner skip the check; anyone else needs read rights on the
        // file.
        if (!currentUser.IsSuperAdmin()
            && file.OwnerId != currentUser.Id
            && !_accessRightsService.HasRights(request.FileId, currentUser, EntityTypes.File, AccessType.R))
        {
            throw new ApiException(ApiStatusCode.Forbidden, "Access denied to file");
        }

        var userEmail = ResolveUserEmail(currentUser, request, out var ownerUser);
        if (userEmail == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Mailbox not found");
        }

        if (ownerUser == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Mailbox owner not found");
        }

        if (!currentUser.IsSuperAdmin()
            && !_emailService.HasRights(userEmail.Id, currentUser, AccessType.W))
        {
            throw new ApiException(ApiStatusCode.Forbidden, "Access denied to mailbox");
        }

        // ResolveTargetFolder throws for a missing or foreign folder, so this must run before the
        // task is saved.
        var targetFolder = ResolveTargetFolder(request, userEmail, ownerUser);
        // Json keeps the request as sent plus the mailbox id actually resolved, so a request made
        // by address records which mailbox it became.
        var task = new UserTask
        {
            OwnerId = currentUser.Id,
            UserId = currentUser.Id,
            Status = UserTaskStatus.New,
            Type = UserTaskType.EmailExportPstArchive,
            Json = JsonConvert.SerializeObject(new
            {
                request.FileId,
                request.FolderId,
                request.UserEmailId,
                request.Email,
                ResolvedUserEmailId = userEmail.Id
            })
        };

        // The task is saved before the message is built because the saved task's Id becomes the
        // CorrelationId.
        task = _taskRepository.Save(task);

        var message = new ExportPstArchiveMessage
        {
            FileId = request.FileId,
            FolderId = targetFolder.Id,
            UserEmailId = userEmail.Id,
            OwnerUserId = ownerUser.Id,
            InitiatorUserId = currentUser.Id,
            CorrelationId = task.Id.ToString(CultureInfo.InvariantCulture),
            Task = task
        };

        _bus.Publish(message);

        return task;
    }

    /// <summary>
    /// Returns the mailbox together with its owner, or null with ownerUser null, so callers can
    /// tell the two not-found cases apart. An explicit UserEmailId is looked up directly. An
    /// address is first matched case-insensitively among the caller's shared emails, and only a
    /// super admin may fall back to any user registered under that address. Mailbox access rights
    /// are left for the caller to check.
    /// </summary>
    private UserEmail? ResolveUserEmail(User currentUser, ExportPstArchiveRequest request, out User? ownerUser)
    {
        ownerUser = null;

        if (request.UserEmailId != null)
        {
            var userEmailById = _userEmailService.GetUserEmail(request.UserEmailId.Value);
            if (userEmailById == null)
            {
                return null;
            }

            ownerUser = _userService.Get(userEmailById.UserId, false);
            if (ownerUser == null)
            {
                return null;
            }

            return userEmailById;
        }

        var normalizedEmail = NormalizeEmail(request.Email);
        if (string.IsNullOrEmpty(normalizedEmail))
        {
            return null;
        }

        var ownedEmail = _userEmailService.GetSharedEmails(currentUser).FirstOrDefault(x =>
            string.Equals(x.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase));
        if (ownedEmail != null)
        {
            ownerUser = _userService.Get(ownedEmail.UserId, false);
            return ownerUser == null ? null : ownedEmail;
        }

        if (!currentUser.IsSuperAdmin())
        {
            return null;
        }

        var mailboxOwner = _userService.GetByEmail(normalizedEmail);
        if (mailboxOwner == null)
        {
            return null;
        }

        // For a super admin the address must both identify a user and appear among that user's own
        // mailboxes; ownerUser is set only when both hold.
        var mailbox = _userEmailService.GetUserEmails(mailboxOwner, false).FirstOrDefault(x =>
            string.Equals(x.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase));
        ownerUser = mailbox == null ? null : mailboxOwner;
        return mailbox;
    }

    /// <summary>
    /// An explicit FolderId is loaded with write access as the mailbox owner and must belong to the
    /// chosen mailbox. Without one, the mailbox's Inbox is used.
    /// </summary>
    private EmailFolder ResolveTargetFolder(ExportPstArchiveRequest request, UserEmail userEmail, User ownerUser)
    {
        EmailFolder? targetFolder;
        if (request.FolderId != null)
        {
            targetFolder = _emailFolderService.GetFolder(request.FolderId.Value, ownerUser, AccessType.W);
            if (targetFolder == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Folder not found");
            }

            if (targetFolder.UserEmailId != userEmail.Id)
            {
                throw new ApiException(ApiStatusCode.InvalidArgument, "Folder does not belong to the selected mailbox");
            }
        }
        else
        {
            targetFolder = _emailFolderService.GetSpecialFolder(userEmail.Id, EmailFolderType.Inbox, null);
            if (targetFolder == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Inbox folder not found");
            }
        }

        return targetFolder;
    }

    /// <summary>
    /// A display-name form parsed by MimeKit is reduced to its address part. Text MimeKit can't
    /// parse is kept, just trimmed, and blank input gives null.
    /// </summary>
    private static string? NormalizeEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        return MimeKit.MailboxAddress.TryParse(email, out var parsed) && !string.IsNullOrWhiteSpace(parsed.Address)
            ? parsed.Address.Trim()
            : email.Trim();
    }
}
