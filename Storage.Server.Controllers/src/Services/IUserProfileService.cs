/*
 * Declares reading a profile by id for the current user, host and token, and saving an update that
 * returns profile data.
 */
using Storage.Server.Controllers.Models.V2.UserProfile;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Services;

public interface IUserProfileService
{
	UserProfileData GetProfile(long id, User currentUser, string host, AccessToken token);

	UserProfileData Save(UpdateUserProfileData request, User currentUser);
}
