/*
 * Looks up an email message attachment by id and decides whether the caller may see it. With
 * ignoreUser the repository result is returned without any check. Otherwise a null user throws
 * Forbidden, and the attachment is returned only when the user owns it, owns its parent message,
 * or is granted rights on that message's folder by the folder service.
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

    public EmailMessageAttachmentsService(IEmailMessageRepository emailMessageRepository, IEmailFolderService emailFolderService)
    {
        _emailMessageRepository = emailMessageRepository;
        _emailFolderService = emailFolderService;
    }

    public EmailMessageAttachment GetMessageAttachment(long id, User user, bool ignoreUser = false)
    {
        if (ignoreUser)
            return _emailMessageRepository.GetEmailMessageAttachment(id);

        if (user == null) throw new ApiException(ApiStatusCode.Forbidden);

        var attach = _emailMessageRepository.GetEmailMessageAttachment(id);

        if (attach != null && (attach.OwnerId == user.Id || HasRightsToMessage(user, attach.MessageId)))
            return attach;

        // Having no access returns null, the same as a missing attachment, so callers cannot tell
        // the two apart.
        return null;
    }

    private bool HasRightsToMessage(User user, long messageId, AccessType accessType = AccessType.Owner)
    {
        // The parent message is loaded by its id, and an unknown message denies access.
        var message = _emailMessageRepository.GetByIds(new List<long> { messageId }).FirstOrDefault();

        if (message == null) 
            return false;

        return HasRights(user, message, accessType);
    }

    private bool HasRights(User user, EmailMessage emailMessage, AccessType accessType = AccessType.Owner)
    {
        if (emailMessage.OwnerId == user.Id)
            return true;

        // Any non-null result from CheckRights counts as access.
        return _emailFolderService.CheckRights(emailMessage.FolderId, user, accessType) != null;
    }
}
