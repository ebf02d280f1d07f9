using Storage.Server.Contracts.Dlp;

namespace Storage.Server.Services.Dlp;

/// <summary>
/// Whether a file may be used now, given its DLP scans.
/// </summary>
public sealed class FileDlpAccessDecision
{
    public bool IsAllowed { get; set; }
    /// <summary>
    /// A scan of the file is queued or running.
    /// </summary>
    public bool HasActiveScan { get; set; }
    /// <summary>
    /// Status of the scan that blocks the file; null when nothing blocks it.
    /// </summary>
    public FileDlpProcessingStatus? BlockingStatus { get; set; }
    /// <summary>
    /// Text for the user when access is refused.
    /// </summary>
    public string Message { get; set; }
}
