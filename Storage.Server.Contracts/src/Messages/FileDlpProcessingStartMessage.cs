/*
 * Carries a file id; optional document, directory, customer and initiator ids; a DlpScanActions
 * value; and a SkipEnqueue flag. The nullable ids stay null when not set, and SkipEnqueue defaults
 * to false.
 */
using Storage.Server.Contracts.Dlp;

namespace Storage.Server.Contracts.Messages;

public sealed class FileDlpProcessingStartMessage
{
    public bool            SkipEnqueue     { get; set; }
    public long            FileId          { get; set; }
    public long?           DocumentId      { get; set; }
    public long?           DirectoryId     { get; set; }
    public long?           CustomerId      { get; set; }
    public DlpScanActions  Action          { get; set; }
    public long?           InitiatorUserId { get; set; }
}
