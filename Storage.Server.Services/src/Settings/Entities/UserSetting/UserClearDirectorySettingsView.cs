using System.Collections.Generic;

namespace Storage.Server.Services.Settings.Entities.UserSetting;

/// <summary>
/// Retention rules of a user: for the user's trash and for folders the user chose.
/// </summary>
public sealed class UserClearDirectorySettingsView
{
    /// <summary>
    /// Rule for the user's trash; null when none is set.
    /// </summary>
    public DirectoryRetentionPeriodSettingView ClearTrashSettings { get; set; }

    /// <summary>
    /// Rules for chosen folders.
    /// </summary>
    public List<DirectoryRetentionPeriodSettingView> CleanSelectedDirectoriesSettings { get; set; }
}
