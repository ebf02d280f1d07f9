/*
 * Full user view that bundles general and additional information, linked mailboxes, active
 * connections, storage quota and permission codes. Several older members are marked
 * Obsolete("Old"), so reading or writing them raises compiler warnings.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2;

namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public sealed class FullUserInfoModel
    {
        public long UserId { get; set; }
        
        public long? AvatarId { get; set; }

        public string Password { get; set; }
        public List<UserEmailShortInfo> LinkedEmails { get; set; }
        
        public UserGeneralInformationModel GeneralInformation { get; set; }
        public UserAdditionalInfoModel AdditionalInformation { get; set; }
        [Obsolete("Old")]
        public int Status { get; set; }
        [Obsolete("Old")]
        public NoteModel Note { get; set; }
        [Obsolete("Old")]
        public NotificationSettingModel Subscriptions { get; set; }
        [Obsolete("Old")]
        public List<ItemModel> Groups { get; set; }
        /// <summary>
        /// May be null; the separate ActiveConnectionsTotal is nullable as well and is set
        /// independently.
        /// </summary>
        public List<ConnectionModel> ActiveConnections { get; set; }
        /// <summary>
        /// Защищено правами юзера "users.sessions.read_total"
        /// </summary>
        public int? ActiveConnectionsTotal { get; set; }
        public StorageQuotaModel DataStorageQuota { get; set; }
        [Obsolete("Old")]
        public CompanyInfoModel Company { get; set; }

        /// <summary>
        /// Starts as an empty list, unlike the other collections here, which stay null until
        /// assigned.
        /// </summary>
        public List<string> Permissions { get; set; } = new();
    }
}
