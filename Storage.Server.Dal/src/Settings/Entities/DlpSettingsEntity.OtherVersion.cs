/*
 * Holds one customer's Dlp connection settings: an active flag and an enabled flag, host and port,
 * a service name, the reqmod and respmod service names, a scan-actions value, extra options as
 * JSON, UTC creation and update times, and the optional last updater.
 */
namespace Storage.Server.Dal.Settings.Entities;

public sealed class DlpSettingsEntity
{
    public long Id { get; set; }

    public int CustomerId { get; set; }

    public bool IsActive { get; set; }

    public bool Enabled { get; set; }

    public string Host { get; set; }

    public int Port { get; set; }

    public string ServiceName { get; set; }

    public string ReqmodService { get; set; }

    public string RespmodService { get; set; }

    public int ScanActions { get; set; }

    public string OptionsJson { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public long? UpdatedBy { get; set; }
}
