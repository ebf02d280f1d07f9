using Storage.Server.Contracts.ServerSettings;

namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// Destination and format for exporting user activity (SIEM); Host and Port are only used while
/// IsEnabled is true.
/// </summary>
public sealed class ExportUserActionsSettings
{
    public string Host { get; set; }
    public int Port { get; set; }
    public SiemFormat Format { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>
    /// How the events reach Host:Port (the settings model of the API, ExportUserActionsSettingsModel, carries it); Tcp by default.
    /// </summary>
    public SiemTransport Transport { get; set; }

    public ExportUserActionsSettings Clone() => (ExportUserActionsSettings)MemberwiseClone();
}
