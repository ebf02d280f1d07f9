/*
 * Target for exporting user actions: host, port, SIEM format and transport, and an on/off switch.
 */
namespace Storage.Server.Contracts.ServerSettings
{
  public sealed class ExportUserActionsSettingsModel
  {
    public string Host { get; set; }
    public int Port { get; set; }
    public SiemFormat Format { get; set; }
    public SiemTransport Transport { get; set; }
    public bool IsEnabled { get; set; }
  }
}
