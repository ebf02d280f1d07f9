/*
 * Carries the state of a DLP scan row: the document and file scanned, the action and settings
 * used, its status, the Attempts and MaxAttempts counters, the last error, an optional customer,
 * initiator and task, and UTC timestamps.
 */
using System;
using Storage.Server.Contracts.Dlp;

namespace Storage.Server.Services.Dlp;

/// <summary>
/// One DLP scan of a file for an action.
/// </summary>
public sealed class FileDlpProcessingDto
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public long FileId { get; set; }
    public long? CustomerId { get; set; }
    public DlpScanActions Action { get; set; }
    public long DlpSettingsId { get; set; }
    public FileDlpProcessingStatus Status { get; set; }
    public int Attempts { get; set; }
    public int MaxAttempts { get; set; }
    public long? InitiatorUserId { get; set; }
    public string LastError { get; set; }
    public long? TaskId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
