/*
 * Names sections of user profile data; None, as member zero, is the default.
 */
namespace Storage.Server.Controllers.Models.V2.UserProfile;

public enum UserProfileDataType
{
  None,
  Credentials,
  Common,
  Customer,
  Positions,
  Roles,
  Quota,
  Status,
  Email,
  Avatar,
  CredentialEmail,
  AdditionalEmail,
  Timezone,
  Culture,
  Disk,
  ClearDirectoriesSettings
}
