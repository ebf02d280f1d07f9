/*
 * Maps a profile update request to the single permission it needs, based on which profile part
 * changes and whether the acting user is editing their own profile. A profile id of zero or below
 * means a new user and always needs users.create, whatever the type. A type with no mapped code
 * produces Forbidden.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.UserProfile;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using System.Linq;

namespace Storage.Server.Controllers.PermissionResolvers;

public sealed class UserProfileUpdatePermissionResolver : IResolvedPermissionResolver
{
    private readonly IUserRepository _userRepository;

    public UserProfileUpdatePermissionResolver(IUserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        var parameter = context.ActionArguments.Values.OfType<UpdateUserProfileData>().FirstOrDefault();
        if (parameter?.Data == null)
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        var currentUser = context.GetActualCurrentUser(_userRepository);
        // With no current user the acting id is 0, so no positive profile id counts as one's own.
        // An id of 0 is still treated as a new user first.
        long actionUserId = currentUser?.Id ?? 0;

        bool isOwnProfile = parameter.Data.Id == actionUserId;
        bool isNewUser = parameter.Data.Id <= 0;
        string? code = GetProfileUpdatePermissionCode(parameter.Type, isOwnProfile, isNewUser);
        // A null or blank code, which comes from an unmapped type, denies the request outright.
        return string.IsNullOrWhiteSpace(code)
                ? ResolvedPermissionResult.Forbidden()
                : ResolvedPermissionResult.ForPermissions(code);
    }

    private static string? GetProfileUpdatePermissionCode(
        UserProfileDataType type,
        bool isOwnProfile,
        bool isNewUser)
    {
        if (isNewUser)
        {
            return "users.create";
        }

        // Types that split by ownership map to profile.* codes for one's own record and users.*
        // codes for others. Roles, Customer, Quota, Status and ClearDirectoriesSettings each map
        // to one code regardless of ownership. For example, Quota on one's own id still needs
        // users.quota.management.
        return type switch
        {
            UserProfileDataType.Common => isOwnProfile ? "profile.info.management" : "users.info.management",
            UserProfileDataType.Avatar => isOwnProfile ? "profile.info.management" : "users.info.management",
            UserProfileDataType.Timezone => isOwnProfile ? "profile.locale.management" : "users.locale.management",
            UserProfileDataType.Culture => isOwnProfile ? "profile.locale.management" : "users.locale.management",
            UserProfileDataType.Credentials => isOwnProfile ? "profile.credentials.management" : "users.credentials.management",
            UserProfileDataType.Positions => isOwnProfile ? "profile.positions.management" : "users.positions.management",
            UserProfileDataType.Email => isOwnProfile ? "profile.mail.management" : "users.mail.management",
            UserProfileDataType.CredentialEmail => isOwnProfile ? "profile.credentials.management" : "users.credentials.management",
            UserProfileDataType.AdditionalEmail => isOwnProfile ? "profile.credentials.management" : "users.credentials.management",
            UserProfileDataType.Roles => "users.roles.management",
            UserProfileDataType.Customer => "users.filial.management",
            UserProfileDataType.Quota => "users.quota.management",
            UserProfileDataType.Status => "users.status.management",
            UserProfileDataType.ClearDirectoriesSettings => "settings.folders.retention.period.management",
            _ => null,
        };
    }
}
