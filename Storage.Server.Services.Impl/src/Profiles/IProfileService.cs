using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Profiles
{
    /// <summary>
    /// Pages of user profiles for the administration screens.
    /// </summary>
    public interface IProfileService
    {
        /// <summary>
        /// One page of the profiles the current user may manage, with the filters and sorting of
        /// the request applied.
        /// </summary>
        ProfileUsersResponse GetProfileUsersResponse(GetProfileUsersRequest request, User currentUser);
    }
}
