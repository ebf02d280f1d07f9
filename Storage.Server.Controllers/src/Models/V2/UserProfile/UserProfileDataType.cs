/*
 * Names which section of a user profile is concerned, from credentials and roles to disk and
 * folder-clearing settings; an unset value is None (0).
 */
namespace Storage.Server.Controllers.Models.V2.UserProfile
{
    public enum UserProfileDataType
    {
        None = 0,
        Credentials = 1,
        Common = 2,
        Customer = 3,
        Positions = 4,
        Roles = 5,
        Quota = 6,
        Status = 7,
        Email = 8,
        Avatar = 9,
        CredentialEmail = 10,
        AdditionalEmail = 11,
        Timezone = 12,
        Culture = 13,
        Disk = 14,
        /// <summary>
        /// Настройка отключения удаления личных,групповых папок, корзины
        /// </summary>
        ClearDirectoriesSettings = 15
    }
}
