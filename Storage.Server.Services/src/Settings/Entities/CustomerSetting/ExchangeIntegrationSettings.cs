using System.Collections.Generic;

namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// Calendar import from a Microsoft Exchange server (EWS) for an organisation.
/// </summary>
public sealed class ExchangeIntegrationSettings
{
    public bool IsEnabled { get; set; }
    /// <summary>
    /// EWS address.
    /// </summary>
    public string Url { get; set; }
    public string Domain { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// Mailboxes to import; empty means all users of the organisation.
    /// </summary>
    public List<string> Mailboxes { get; set; }
    /// <summary>
    /// Days back from today to import; 0 means the default window.
    /// </summary>
    public int SyncDaysBack { get; set; }
    /// <summary>
    /// Days ahead of today to import; 0 means the default window.
    /// </summary>
    public int SyncDaysForward { get; set; }
    /// <summary>
    /// Items per EWS page; 0 means 200.
    /// </summary>
    public int PageSize { get; set; }
    /// <summary>
    /// EWS request timeout in seconds; null means 100.
    /// </summary>
    public int? HttpTimeoutSeconds { get; set; }
    public bool? AllowSelfSignedCertificates { get; set; }
    public bool? ImportAttachments { get; set; }
    public ExchangePrivacyPolicy PrivacyPolicy { get; set; }
    public string CalendarName { get; set; }
    public string CalendarColor { get; set; }
    public string CalendarBackgroundColor { get; set; }

    public ExchangeIntegrationSettings Clone()
    {
        var copy = (ExchangeIntegrationSettings)MemberwiseClone();
        copy.Mailboxes = Mailboxes != null ? new List<string>(Mailboxes) : null;
        return copy;
    }
}
