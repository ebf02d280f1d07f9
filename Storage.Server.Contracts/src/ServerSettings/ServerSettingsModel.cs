/*
 * Aggregate of server-wide settings sections. These include separate IP rules for users and
 * admins, sessions, LDAP, SMTP, password policy, quotas, time zone, external links, room access,
 * export of user actions, culture, storage, event subscriptions, directory clearing and local
 * networks. Every member except SessionDuration is nullable, so a section left null can be told
 * apart from one sent with default values.
 */
namespace Storage.Server.Contracts.ServerSettings;

using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.EnititiesEventsSubscription.Entities;
using Storage.Server.Contracts.UserQuotas;

public sealed class ServerSettingsModel
{
    public IpSettingsModel? UserIp { get; set; }
    public IpSettingsModel? AdminIp { get; set; }
    public int SessionDuration { get; set; }
    public UserSessionSettingsModel? Sessions { get; set; }
    public PassEnterCountModel? PassEnterCount { get; set; }
    public LdapSettingsModel? Ldap { get; set; }
    public EmailSettingsModel? Smtp { get; set; }
    public PasswordSecurityModel? PasswordSecurity { get; set; }
    public QuotaRules? QuotaRules { get; set; }
    public CalendarTimeZone? TimeZone { get; set; }
    public ExternalLinksSettings? ExternalLinksSettings { get; set; }
    public RoomsRoleAccessModel? RoomsRoleAccess { get; set; }
    public ExportUserActionsSettingsModel? ExportUserActionsSettings { get; set; }
    public string? Culture { get; set; }
    /// <summary>
    /// The storage appears twice: as a plain StorageId and as a SaveStorageModel wrapping its own
    /// Id.
    /// </summary>
    public long? StorageId { get; set; }
    public SaveStorageModel? Storage { get; set; }
    public int? DocVersionsLimit { get; set; }
    public bool? ShowFolderStructureOnNavigation { get; set; }
    public UsersEntitiesEventsSubscriptionSetting? UsersEntitiesEventsSubscriptionSetting { get; set; }
    public CustomerClearDirectorySettingsResponse? ClearDirectoriesSettings { get; set; }
    /// <summary>
    /// LocalNetworks maps string keys to string values, with its own nullable on/off switch below.
    /// </summary>
    public Dictionary<string, string>? LocalNetworks { get; set; }
    public bool? LocalNetworksEnabled { get; set; }
}
