namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Kind of a settings container (<see cref="UserSettingContainer.Id"/>).
/// </summary>
public enum SettingsType
{
    /// <summary>
    /// The user's ordinary settings.
    /// </summary>
    Default = 0
}
