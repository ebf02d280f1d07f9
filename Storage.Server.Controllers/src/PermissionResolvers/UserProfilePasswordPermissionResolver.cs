/*
 * Decides which permission a password change or reset needs by finding the target user and
 * comparing it with the acting user. The target is the change request's UserId when it is
 * positive. Otherwise it is the reset request's UserId, and failing that, the user found by the
 * reset request's email. Acting on oneself needs the profile permission, while acting on anyone
 * else needs the users credentials permission.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.Authentication;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Controllers.PermissionResolvers;

public sealed class UserProfilePasswordPermissionResolver : IResolvedPermissionResolver
{
    private readonly IUserRepository _userRepository;

    public UserProfilePasswordPermissionResolver(IUserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        var changeRequest = context.ActionArguments.Values.OfType<ChangePasswordRequest>().FirstOrDefault();
        var resetRequest = context.ActionArguments.Values.OfType<ResetPasswordRequest>().FirstOrDefault();
        long? targetUserId = changeRequest?.UserId > 0 ? changeRequest.UserId : resetRequest?.UserId;

        if (targetUserId == null && !string.IsNullOrWhiteSpace(resetRequest?.Email))
        {
            targetUserId = _userRepository.GetByEmail(resetRequest.Email)?.Id;
        }
        // A target that cannot be resolved or is not positive, such as an email with no matching
        // user, makes the request invalid.
        if (targetUserId == null || targetUserId.Value <= 0)
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        var currentUser = context.GetActualCurrentUser(_userRepository);
        string permissionCode = currentUser?.Id == targetUserId.Value
                ? "profile.password.management"
                : "users.credentials.management";

        return ResolvedPermissionResult.ForPermissions(permissionCode);
    }
}
