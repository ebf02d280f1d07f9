namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// Retention rules of an organisation for the global trash and for users' trash.
/// </summary>
public sealed class CustomerClearDirectorySettingsView
{
    /// <summary>
    /// Rule for the global trash; null when none is set.
    /// </summary>
    public DirectoryRetentionPeriodSettingView ClearGlobalTrashSettings { get; set; }

    /// <summary>
    /// Rule for users' trash; null when none is set.
    /// </summary>
    public DirectoryRetentionPeriodSettingView ClearUserTrashSettings { get; set; }
}
