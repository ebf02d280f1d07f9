/*
 * Serves the version-2 user profile endpoints: reading a profile, saving a profile change and
 * starting a user export. Read and update both first resolve the acting user through
 * CurrentUserHelper and the user repository, then call the profile service. Each attaches the
 * caller's permission codes to the result only when the profile returned is the caller's own. The
 * server URL handed to the service is the SiteUrl message setting, with the request host passed as
 * the default value. The export endpoint only publishes a bus message.
 */
using System.Text.Json;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Controllers.Models.V2.UserProfile;
using Storage.Server.Controllers.Services;
using Storage.Server.Dal.Auth;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.PermissionResolvers;
using Storage.Server.Dal;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Messages;
using Storage.Server.Services.PermissionRoles;

namespace Storage.Server.Controllers.Controllers.V2;

[Authorize]
[Route("api/v2/[controller]")]
public class UserProfileController : BaseControllerV2
{
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IUserProfileService _userProfileService;
    private readonly IUserPermissionService _userPermissionService;
    private readonly IUserRepository _userRepository;
    /// <summary>
    /// Assigned from the ISingleRmqBus constructor argument and used only by StartExportUser.
    /// </summary>
    private readonly IBusManager _bus;

    public UserProfileController(IMessageSettingsService messageSettingsService, IUserProfileService userProfileService, IUserPermissionService userPermissionService, IUserRepository userRepository, ISingleRmqBus bus)
    {
        _messageSettingsService = messageSettingsService;
        _userProfileService = userProfileService;
        _userPermissionService = userPermissionService;
        _userRepository = userRepository;

        _bus = bus;
    }

    [HttpGet]
    [Route("StartExportUser")]
    [RequiresPermission("users.read")]

    public IActionResult StartExportUser()
    {
        // The action returns Ok right after publishing, so the response says nothing about whether
        // the export itself runs or succeeds.
        _bus.Publish(new StartExportUserOtherSystemMessage());
        return Ok();
    }


    [HttpGet]
    [Route("")]
    [MaskResponseFields]
    public IActionResult Get([FromQuery] long id)
    {
        var currentUser = CurrentUserHelper.GetActualCurrentUser(CurrentUser, _userRepository);
        // The permission check runs before the profile is loaded, so a caller lacking the code
        // gets the EnsurePermissions failure instead of any profile data.
        EnsureProfileReadPermission(id, currentUser);

        var result = _userProfileService.GetProfile(id, currentUser, GetServerUrl(), CurrentIdentity?.AccessToken);
        // Permission codes are added only when the caller reads their own profile; another user's
        // profile is returned without them.
        if (id == currentUser.Id)
        {
            result.Permissions = _userPermissionService.GetPermissionCodes(currentUser);
        }

        return Ok(result);
    }

    [HttpPost]
    [Route("")]
    [RequiresResolvedPermission(typeof(UserProfileUpdatePermissionResolver))]
    public IActionResult Update([FromBody] UpdateUserProfileData request)
    {
        // A missing body and a body with null Data both produce the same EmptyParameter error.
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmptyParameter, "EmptyParameter");
        }

        if (request.Data == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmptyParameter, "EmptyParameter");
        }

        var currentUser = CurrentUserHelper.GetActualCurrentUser(CurrentUser, _userRepository);
        // Host is overwritten with the server URL whatever the client sent in it.
        request.Host = GetServerUrl();
        var result = _userProfileService.Save(request, currentUser);
        // Compares the id of the saved profile, not the request, with the caller, so the extra
        // steps apply only to self-edits.
        if (result.Id == currentUser.Id)
        {
            // For a Culture update, the Culture of the resolved user passed to Save is copied onto
            // CurrentUser, and only when CurrentUser is set.
            if (request.Type == UserProfileDataType.Culture && CurrentUser != null)
            {
                CurrentUser.Culture = currentUser.Culture;
            }
            result.Permissions = _userPermissionService.GetPermissionCodes(currentUser);
        }

        return Ok(result);
    }

    private void EnsureProfileReadPermission(long userId, User currentUser)
    {
        // Own profile needs "profile.read", anyone else's needs "users.read"; e.g. caller 5 asking
        // for id 5 gets "profile.read", asking for id 7 gets "users.read".
        var permissionCode = userId == currentUser.Id ? "profile.read" : "users.read";
        _userPermissionService.EnsurePermissions(currentUser, new[] { permissionCode });
    }

    private string GetServerUrl()
    {
        return _messageSettingsService.GetDefault(MessageKeys.SiteUrl, Request.Host.ToUriComponent());
    }
}
