/*
 * Gathers the per-customer settings into one model: tabs, support data, separate IP address
 * settings for users and admins, session duration, a password-entry count limit, LDAP, SMTP,
 * password rules, S3 storage, quota rules, time zone, external links, room access by role and
 * export of user actions. Most sections are types declared alongside and are held as references,
 * so a section left out stays null. The model only holds values and checks none of them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Common;
using Storage.Server.Dal;
using Storage.Server.Contracts;
using Storage.Server.Contracts.FileStorages;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Services.Converters;
using Storage.Server.Services.Data.Converters;

namespace Storage.Server.Services.Settings.Entities
{
    public sealed class CustomerSettingDataModel
    {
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
        public QuotaRules? QuotaRules { get; set; }
        public int? TimeZoneId { get; set; }
        public ExternalLinksSettings ExternalLinksSettings { get; set; }
        public RoomsRoleAccess RoomsRoleAccess { get; set; }
        public ExportUserActionsSettings ExportUserActionsSettings { get; set; }
    }

    /// <summary>
    /// Pairs an IsDisabled flag with the ids of the roles it concerns. An empty or null RoleIds
    /// list is allowed.
    /// </summary>
    public sealed class RoomsRoleAccess
    {
        public bool IsDisabled { get; set; }
        public List<long> RoleIds { get; set; }
    }

    /// <summary>
    /// The four non-nullable members default to 0 or false. UseLowLetter and
    /// UseAllowedSpecialCharacters are nullable, so an unset value stays null instead of becoming
    /// false.
    /// </summary>
    public sealed class PasswordSecurity
    {
        public int MinLength { get; set; }
        public bool UseCapitalLetters { get; set; }
        public bool UseDigital { get; set; }
        public bool UseSpecialCharacters { get; set; }
        public bool? UseLowLetter { get; set; }
        public bool? UseAllowedSpecialCharacters { get; set; }
    }

    /// <summary>
    /// Keeps IP addresses as plain strings behind an Enabled switch. No format check is made here,
    /// and duplicate addresses are kept.
    /// </summary>
    public sealed class IpSettingsModel
    {
        public bool Enabled { get; set; }
        public List<string> IpAddresses { get; set; }
    }

    /// <summary>
    /// Count is a plain int with no range check here, so zero or a negative value is stored as
    /// given.
    /// </summary>
    public sealed class PassEnterCountModel
    {
        public bool Enabled { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Port, UseSsl, Signing and ReferralFollowing are nullable, so an unset value stays null
    /// instead of becoming 0 or false. Mapping and GroupMapping hold the field mappings for users
    /// and for groups.
    /// </summary>
    public sealed class LdapSettingsModel
    {
        public bool Enabled { get; set; }
        public string Server { get; set; }
        public string UserFilter { get; set; }
        public string AccountFilter { get; set; }
        public string GroupDn { get; set; }
        public string GroupFilter { get; set; }
        public int? Port { get; set; }
        public string Domain { get; set; }
        public string DN { get; set; }
        public bool? UseSsl { get; set; }
        public bool? Signing { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public bool GroupEnabled { get; set; }
        public LdapFieldsMappingModel Mapping { get; set; }
        public LdapFieldsMappingGroupModel GroupMapping { get; set; }
        public bool? ReferralFollowing { get; set; }
    }

    /// <summary>
    /// Group field strings that LdapSettingsModel holds through GroupMapping. Each property is a
    /// separate string, and any of them can be null.
    /// </summary>
    public sealed class LdapFieldsMappingGroupModel
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public string Uid { get; set; }
        public string Member { get; set; }
        public string UserMemberField { get; set; }
        public string ChangeDate { get; set; }
    }

    /// <summary>
    /// Host and Port are a raw string and int that are not checked here. Format selects the
    /// SiemFormat, and IsEnabled switches the export on or off.
    /// </summary>
    public sealed class ExportUserActionsSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public SiemFormat Format { get; set; }
        public bool IsEnabled { get; set; }
    }
    
    /// <summary>
    /// Groups a list of UserNotificationSettingItem entries under a single NotificationSource.
    /// </summary>
    public sealed class UserNotificationSourceSettings
    {
        public NotificationSource Source { get; set; }
        public List<UserNotificationSettingItem> Items { get; set; }
    }
}
