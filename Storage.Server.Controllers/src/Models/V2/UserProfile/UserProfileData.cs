/*
 * Aggregate profile view of one user. Most sections carry MaskResponseField, which names the
 * permission code for that section and profile.read as SelfPermissionCodes, written with
 * collection expressions. Id, Status, LdapIdentifier, Avatar, AvatarId, UserType,
 * ShowFolderStructureOnNavigation, ClearDirectorySettings and Permissions carry no such attribute.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Controllers.Models.V2.UserProfile
{
    public sealed class UserProfileData
    {
        public long Id { get; set; }

        public UserStatus Status { get; set; }

        /// <summary>
        /// Tagged with users.security.read, a different code from the users.read on Common.
        /// </summary>
        [MaskResponseField(["users.security.read"], SelfPermissionCodes = ["profile.read"])]
        public UserProfileCredentials Credentials { get; set; }
        
        [MaskResponseField(["users.read"], SelfPermissionCodes = ["profile.read"])]
        public UserProfileCommon Common { get; set; }

        [MaskResponseField(["users.filial.read"], SelfPermissionCodes = ["profile.read"])]
        public CatalogValue Customer { get; set; }

        [MaskResponseField(["users.positions.read"], SelfPermissionCodes = ["profile.read"])]
        public List<UserProfilePosition> Positions { get; set; }

        [MaskResponseField(["users.roles.read"], SelfPermissionCodes = ["profile.read"])]
        public List<CatalogValue> Roles { get; set; }
        
        public string LdapIdentifier { get; set; }

        /// <summary>
        /// List of ConnectionModel entries, the same shape FullUserInfoModel uses for
        /// ActiveConnections.
        /// </summary>
        [MaskResponseField(["users.sessions.read"], SelfPermissionCodes = ["profile.read"])]
        public List<ConnectionModel> Connections { get; set; }

        [MaskResponseField(["users.mail.read"], SelfPermissionCodes = ["profile.read"])]
        public List<UserEmailShortInfo> LinkedEmail { get; set; }

        /// <summary>
        /// Quota and StorageData share users.quota.read, just as TimeZone and Culture share
        /// users.locale.read.
        /// </summary>
        [MaskResponseField(["users.quota.read"], SelfPermissionCodes = ["profile.read"])]
        public CatalogValue Quota { get; set; }
        
        [MaskResponseField(["users.quota.read"], SelfPermissionCodes = ["profile.read"])]
        public DataStorageData StorageData { get; set; }

        public string Avatar { get; set; }

        [MaskResponseField(["users.locale.read"], SelfPermissionCodes = ["profile.read"])]
        public UserTimezone TimeZone { get; set; }

        public long? AvatarId { get; set; }
        
        [MaskResponseField(["users.locale.read"], SelfPermissionCodes = ["profile.read"])]
        public string Culture { get; set; }

        public UserType UserType { get; set; }
        
        /// <summary>
        /// Nullable bool, so null stays distinct from an explicit false.
        /// </summary>
        public bool? ShowFolderStructureOnNavigation { get; set; }

        public UserClearDirectorySettingsResponse ClearDirectorySettings { get; set; }

        /// <summary>
        /// Starts as an empty list, while the other lists here stay null until assigned.
        /// </summary>
        public List<string> Permissions { get; set; } = new();
    }
}
