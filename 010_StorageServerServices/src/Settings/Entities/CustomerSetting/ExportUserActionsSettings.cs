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

    public ExportUserActionsSettings Clone() => (ExportUserActionsSettings)MemberwiseClone();
}
