/*
 * Holds one customer's settings as a plain mutable object with no behavior, shaped so that both
 * Newtonsoft.Json and System.Text.Json can read and write it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Newtonsoft.Json;

using Storage.Server.Contracts.FileStorages;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Settings.Entities.CustomerSetting
{
    public sealed class CustomerSettingDataModel
    {
        /// <summary>
        /// Starts at 99, so a deserialized instance keeps 99 when the input leaves this field out.
        /// </summary>
        public int DocVersionsLimit { get; set; } = 99;

        /// <summary>
        /// Both serializers' ignore attributes are applied, so Version is never written out or read
        /// back by either one and stays 0 after deserialization unless the caller sets it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public long Version { get; set; }

        public List<UserTab> Tabs { get; set; }

        public SupportData Support { get; set; }

        public IpSettingsModel UserIp { get; set; }

        public IpSettingsModel AdminIp { get; set; }

        public int SessionDuration { get; set; }
        
        public PassEnterCountModel PassEnterCount { get; set; }

        public LdapSettingsModel Ldap { get; set; }

        public EmailSettingsSerialize Smtp { get; set; }

        public PasswordSecurity PasswordSecurity { get; set; }

        public S3SettingsBase S3 { get; set; }

        /// <summary>
        /// Nullable, so missing quota rules stay null rather than taking a default value.
        /// </summary>
        public QuotaRules? QuotaRules { get; set; }

        /// <summary>
        /// Null means no time zone is stored.
        /// </summary>
        public int? TimeZoneId { get; set; }

        public ExternalLinksSettings ExternalLinksSettings { get; set; }

        public RoomsRoleAccess RoomsRoleAccess { get; set; }
        
        public ExportUserActionsSettings ExportUserActionsSettings { get; set; }

        public TelegramSettings Telegram { get; set; }

        public ExchangeIntegrationSettings Exchange { get; set; }

        public StorageConfiguration Storage { get; set; }

        /// <summary>
        /// False when the input omits it.
        /// </summary>
        public bool ShowFolderStructureOnNavigation { get; set; }
    }
}
