/*
 * Returns an email attachment only to its owner or to a user with rights to the message it belongs
 * to, unless the caller asks to skip the user check. Message rights come from owning the message
 * or from the folder service approving access to its folder at the requested level.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailMessageAttachmentsService : IEmailMessageAttachmentsService
{
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly IEmailFolderService _emailFolderService;

    public EmailMessageAttachmentsService(
        IEmailMessageRepository emailMessageRepository,
        IEmailFolderService emailFolderService)
    {
        _emailMessageRepository = emailMessageRepository;
        _emailFolderService = emailFolderService;
    }

    /// <summary>
    /// A missing attachment and a forbidden one both return null, while a null user throws an
    /// access-denied ApiException; with ignoreUser set the user is never read.
    /// </summary>
    public EmailMessageAttachment GetMessageAttachment(long id, User user, bool ignoreUser = false)
    {
        if (ignoreUser)
        {
            return _emailMessageRepository.GetEmailMessageAttachment(id);
        }

        if (user == null)
        {
            throw new ApiException(ApiStatusCode.AccessDenied);
        }

        var attach = _emailMessageRepository.GetEmailMessageAttachment(id);
        if (attach != null && (attach.OwnerId == user.Id || HasRightsToMessage(user, attach.MessageId)))
        {
            return attach;
        }

        return null;
    }

    private bool HasRightsToMessage(User user, long messageId, AccessType accessType = AccessType.Full)
    {
        // A missing message yields false rather than an error, so an attachment whose MessageId
        // points nowhere is visible only to its owner.
        var emailMessage = _emailMessageRepository.Get([messageId]).FirstOrDefault();
        if (emailMessage == null)
        {
            return false;
        }

        return HasRights(user, emailMessage, accessType);
    }

    private bool HasRights(User user, EmailMessage emailMessage, AccessType accessType = AccessType.Full)
    {
        if (emailMessage.OwnerId == user.Id) return true;

        // Any non-null result from CheckRights counts as access; Full is the level required by
        // default.
        return _emailFolderService.CheckRights(emailMessage.FolderId, user, accessType) != null;
    }
}
