using System.Collections.Generic;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Settings shared by all organisations of the installation.
/// </summary>
public sealed class CommonSettingsData
{
    /// <summary>
    /// Team space settings.
    /// </summary>
    public TeamSettings TeamSettings { get; set; }

    /// <summary>
    /// Branding.
    /// </summary>
    public CommonViewSettings CommonViewSettings { get; set; }

    /// <summary>
    /// Priority levels of the user action types.
    /// </summary>
    public List<UserActionPriorityItem> UserActionPriority { get; set; }

    /// <summary>
    /// Login page settings (CommonSettingType.LoginPage); 006 LocalSettingsService sends them to devices.
    /// </summary>
    public LoginPageSettings LoginPageSettings { get; set; }
}
