/*
 * Reloads the signed-in user from the repository by id, so callers work with the stored user
 * rather than the instance carried by the request principal.
 */
using Microsoft.AspNetCore.Mvc.Filters;

using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Controllers.Common;

internal static class CurrentUserHelper
{
    public static User? GetActualCurrentUser(this FilterContext context, IUserRepository userRepository)
    {
        User currentUser = (context.HttpContext.User as LocalClaimsPrincipal)?.CurrentIdentity is UserIdentity userIdentity ? userIdentity.User : null;
        return currentUser == null ? null : userRepository.Get(currentUser.Id);
    }

    /// <summary>
    /// Unlike the FilterContext overload, this one never returns null. A null input or a repository
    /// miss throws ApiException with NotAcceptable and code 51006.
    /// </summary>
    public static User GetActualCurrentUser(this User currentUser, IUserRepository userRepository)
    {
        if (currentUser == null)
        {
            ThrowNoRights();
            return null;
        }

        User actualCurrentUser = userRepository.Get(currentUser.Id);
        if (actualCurrentUser == null)
        {
            ThrowNoRights();
        }

        return actualCurrentUser;
    }

    private static void ThrowNoRights()
    {
        throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
    }
}
