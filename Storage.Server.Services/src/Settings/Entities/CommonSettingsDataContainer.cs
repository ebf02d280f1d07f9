namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Save request for the common settings: which part to save and its data.
/// </summary>
public sealed class CommonSettingsDataContainer
{
    /// <summary>
    /// Part of the settings to save.
    /// </summary>
    public CommonSettingType Type { get; set; }

    /// <summary>
    /// New values; only the part named by <see cref="Type"/> is read.
    /// </summary>
    public CommonSettingsData Data { get; set; }
}
