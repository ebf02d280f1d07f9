using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Shares a mailbox (UserEmail) with other users: the rights are stored as user access rights on
/// EntityTypes.UserEmail, which UserEmailService.GetSharedEmails and EmailAccessRightsService read.
/// </summary>
public sealed class ShareEmailService : IShareEmailService
{
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IUserEmailService _userEmailService;
    private readonly IAccessRightsService _accessRightsService;

    public ShareEmailService(
        IUserEmailRepository userEmailRepository,
        IUserEmailService userEmailService,
        IAccessRightsService accessRightsService)
    {
        _userEmailRepository = userEmailRepository;
        _userEmailService = userEmailService;
        _accessRightsService = accessRightsService;
    }

    /// <summary>
    /// The request's user list is the full list of users sharing the mailbox (users left out lose
    /// their right). Only the mailbox owner, a super-admin or a holder of full rights may share it.
    /// </summary>
    public void Share(ShareEmailRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.User == null)
            throw new ApiException(ApiStatusCode.Forbidden);

        var userEmail = _userEmailRepository.GetById(request.UserEmailId);
        if (userEmail == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Mailbox {request.UserEmailId} not found");

        if (!_userEmailService.HasRightsToEmail(userEmail, request.User, AccessType.Full))
            throw new ApiException(ApiStatusCode.Forbidden);

        // The owner holds every right already and is not stored as a sharer.
        var userIds = (request.UserIds ?? new List<long>())
            .Where(id => id != userEmail.UserId)
            .Distinct()
            .ToList();

        _accessRightsService.GrantUserAccessToEntity(userIds, EntityTypes.UserEmail, userEmail.Id, request.AccessType, request.User);
    }
}
