/*
 * Request body for a profile update: the profile part being changed, the new data and a host
 * string.
 */
using Storage.Server.Dal;

namespace Storage.Server.Controllers.Models.V2.UserProfile;

public class UpdateUserProfileData
{
    public UserProfileDataType Type { get; set; }

    public UserProfileData? Data { get; set; }

    public string? Host { get; set; }
}
