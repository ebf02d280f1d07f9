/*
 * Holds one customer's settings as a mutable object graph of nested setting models, collections
 * and a few scalar options. IsLocalNetworksEnabled derives the effective local-network switch from
 * two of these properties. Clone builds a separate instance so one copy can be edited without
 * changing the other.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Entities;
using Storage.Server.Contracts.FileStorages;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Users;
using System.Text.Json.Serialization;

namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

public sealed class CustomerSettingDataModel
{
    /// <summary>
    /// Both the System.Text.Json and Newtonsoft attributes are applied, so Version is left out of
    /// JSON under either serializer. Clone still copies it by hand.
    /// </summary>
    [JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public long Version { get; set; }
    public List<UserTab> Tabs { get; set;}
    public SupportData Support { get; set; }
    public IpSettingsModel UserIp { get; set; }
    public IpSettingsModel AdminIp { get; set; }
    public int SessionDuration { get; set; }
    public UserSessionSettingsModel Sessions { get; set; }
    public PassEnterCountModel PassEnterCount { get; set; }
    public LdapSettingsModel Ldap { get; set; }
    public EmailSettingsSerialize Smtp { get; set; }
    public UsersEntitiesEventsSubscriptionSetting UsersEntitiesEventsSubscriptionSetting { get; set; }
    public PasswordSecurity PasswordSecurity { get; set; }
    public Dictionary<string, string> LocalNetworks { get; set; } = [];
    public bool? LocalNetworksEnabled { get; set; }
    public S3SettingsBase S3 { get; set; }
    public QuotaRules? QuotaRules { get; set; }
    public int? TimeZoneId { get; set; }
    public ExternalLinksSettings ExternalLinksSettings { get; set; }
    public RoomsRoleAccess RoomsRoleAccess { get; set; }
    public ExportUserActionsSettings ExportUserActionsSettings { get; set; }
    public TelegramSettings Telegram { get; set; }
    public ExchangeIntegrationSettings Exchange { get; set; }
    public StorageConfiguration Storage { get; set; }

    /// <summary>Хранить не больше N версий файла</summary>
    public int DocVersionsLimit { get; set; } = 99;
    public bool ShowFolderStructureOnNavigation { get; set; } = false; 
    
    /// <summary>
    /// The explicit flag wins when it is set. When it is null, the result is true only if
    /// LocalNetworks has entries. For example, null with 2 entries gives true, and false with 2
    /// entries gives false. A null dictionary makes the lifted comparison false.
    /// </summary>
    public bool IsLocalNetworksEnabled()
    {
         return LocalNetworksEnabled ?? LocalNetworks?.Count > 0;
    }

   public CustomerSettingDataModel Clone()
    {
        // Each nested model is copied through its own Clone and stays null if it was null.
        // LocalNetworks becomes a new dictionary, which is empty when the source is null.
        // QuotaRules is assigned directly rather than through a Clone call.
        return new CustomerSettingDataModel
        {
            Version = Version,
            Tabs = Tabs?.Select(t => t.Clone()).ToList(),
            Support = Support?.Clone(),
            UserIp = UserIp?.Clone(),
            AdminIp = AdminIp?.Clone(),
            SessionDuration = SessionDuration,
            Sessions = Sessions?.Clone(),
            PassEnterCount = PassEnterCount?.Clone(),
            Ldap = Ldap?.Clone(),
            Smtp = Smtp?.Clone(),
            UsersEntitiesEventsSubscriptionSetting = UsersEntitiesEventsSubscriptionSetting?.Clone(),
            PasswordSecurity = PasswordSecurity?.Clone(),
            LocalNetworks = LocalNetworks != null ? new Dictionary<string, string>(LocalNetworks) : new Dictionary<string, string>(),
            LocalNetworksEnabled = LocalNetworksEnabled,
            S3 = S3?.Clone(),
            QuotaRules = QuotaRules,
            TimeZoneId = TimeZoneId,
            ExternalLinksSettings = ExternalLinksSettings?.Clone(),
            RoomsRoleAccess = RoomsRoleAccess?.Clone(),
            ExportUserActionsSettings = ExportUserActionsSettings?.Clone(),
            Telegram = Telegram?.Clone(),
            Exchange = Exchange?.Clone(),
            Storage = Storage?.Clone(),
            DocVersionsLimit = DocVersionsLimit,
            ShowFolderStructureOnNavigation = ShowFolderStructureOnNavigation,
        };
    }
    
}
