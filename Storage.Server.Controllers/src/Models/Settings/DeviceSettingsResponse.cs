/*
 * Aggregate settings response for the client. It holds auth and app type, encryption and
 * role-rights flags, and the user id. It also carries tabs, support data, notification and module
 * settings, timezone, culture, and external-link and login-page settings. Nullable bools let a
 * preference stay unset instead of reading as false. Two nested models group push and sound
 * notification types, and module access names with module URLs.
 */
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Services;
using Storage.Server.Services.Impl.Settings;
using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Controllers.Models.Settings;

public sealed class DeviceSettingsResponse
{
    public string? AuthType { get; set; }

    public string? AppType { get; set; }

    public bool IsCrypt { get; set; }

    public bool IsEnableRoleAccessRights { get; set; }

    public bool Partial { get; set; }

    public long UserId { get; set; }

    public List<UsersTabDataModel>? Tabs { get; set; }

    public SupportData? Support { get; set; }

    public DeviceSettingDataModel? DeviceSettings { get; set; }

    public ModuleSettingsDataModel? ModuleSettings { get; set; }

    public UserTimezone? Timezone { get; set; }

    public bool? ReduceEventBrightness { get; set; }

    public bool? AskTimezoneChange { get; set; }

    /// <summary>
    /// DocumentServer, WebSite and ProfileUrl are typed as object, so the serializer writes
    /// whatever runtime value is assigned; this model does not fix their shape.
    /// </summary>
    public object? DocumentServer { get; set; }

    public object? WebSite { get; set; }

    public object? ProfileUrl { get; set; }

    public ExternalLinksSettings? ExternalLinkSettings { get; set; }

    public string? Culture { get; set; }

    public bool CreateRoomsRight { get; set; }

    public bool? ShowFolderStructureOnNavigation { get; set; }

    /// <summary>
    /// Starts as TokenResponseExtension.UiNameAuthCookie, so each new instance carries that cookie
    /// name unless it is overwritten.
    /// </summary>
    public string? AuthCookieName { get; set; } = TokenResponseExtension.UiNameAuthCookie;

    public LoginPageSettings? LoginPage { get; set; }
}

public sealed class DeviceSettingDataModel
{
    /// <summary>
    /// Push and sound lists use the same fully qualified notification type.
    /// </summary>
    public List<Storage.Server.Contracts.Notifications.UserNotificationType>? PushNotifications { get; set; }

    public List<Storage.Server.Contracts.Notifications.UserNotificationType>? SoundNotifications { get; set; }
}

public sealed class ModuleSettingsDataModel
{
    public List<string>? ModulesAccess { get; set; }

    public List<ModuleUrl>? ModuleUrls { get; set; }
}
