using Storage.Server.Contracts.Dlp;

namespace Storage.Server.Services.Dlp;

/// <summary>
/// Whether a file must be scanned by DLP before an action, and whether the action is allowed now.
/// </summary>
public sealed class FileDlpScanCheckResult
{
    public long FileId { get; set; }
    public long? DocumentId { get; set; }
    public long? DirectoryId { get; set; }
    public long? CustomerId { get; set; }
    public DlpScanActions Action { get; set; }
    /// <summary>
    /// The file has not been scanned for this action yet.
    /// </summary>
    public bool NeedScan { get; set; }
    /// <summary>
    /// A DLP profile of the organisation applies to the action.
    /// </summary>
    public bool HasApplicableProfile { get; set; }
    /// <summary>
    /// A scan of the file is queued or running.
    /// </summary>
    public bool HasActiveScan { get; set; }
    /// <summary>
    /// A scan is to be queued.
    /// </summary>
    public bool ShouldEnqueue { get; set; }
    /// <summary>
    /// The action may go on.
    /// </summary>
    public bool IsAllowed { get; set; }
    /// <summary>
    /// Why no scan is needed or possible.
    /// </summary>
    public string Reason { get; set; }
    /// <summary>
    /// Text for the user when the action is refused.
    /// </summary>
    public string Message { get; set; }
}
