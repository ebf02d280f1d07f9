/*
 * Decides whether a user may access an email folder. The folder's owner may; otherwise access
 * follows the user email account the folder belongs to. It is granted to superadmins, to the
 * account's user, or through explicit rights from the access rights service.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Users;
using Storage.Server.Services.AccessRights;

namespace Storage.Server.Services.Impl.AccessRights;

public sealed class EmailAccessRightsService : IEmailAccessRightsService
{
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IUserEmailRepository _emailRepository;
    private readonly IAccessRightsService _accessRightsService;

    public EmailAccessRightsService(
        IEmailFolderRepository emailFolderRepository,
        IAccessRightsService accessRightsService,
        IUserEmailRepository emailRepository)
    {
        _emailFolderRepository = emailFolderRepository;
        _accessRightsService = accessRightsService;
        _emailRepository = emailRepository;
    }


    public bool HasRightsToFolder(User? user, long folderId, AccessType accessType = AccessType.None)
    {
        // A null user throws rather than returning false; a missing folder returns false.
        ArgumentNullException.ThrowIfNull(user);
        var folder = _emailFolderRepository.GetById(folderId);
        if (folder == null) return false;
        return HasRightsToFolder(user, folder, accessType);
    }

    private bool HasRightsToFolder(User? user, EmailFolder folder, AccessType accessType = AccessType.None)
    {
        if (folder.OwnerId == user.Id)
            return true;

        return HasRightsToEmail(user, folder.UserEmailId, accessType);
    }

    private bool HasRightsToEmail(User? user, long userEmailId, AccessType accessType = AccessType.None)
    {
        // The superadmin check comes after the lookup, so a missing account denies even a
        // superadmin.
        var email = _emailRepository.GetById(userEmailId);
        if (email == null) return false;
        if (user?.IsSuperAdmin() == true) return true;
        if (email.UserId == user.Id) return true;
        // The default level None is passed through unchanged when the caller gives no level.
        return _accessRightsService.HasRights(email.Id, user, EntityTypes.UserEmail, accessType);
    }
}
