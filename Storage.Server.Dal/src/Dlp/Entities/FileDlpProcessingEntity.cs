/*
 * Tracks one DLP processing job for a document's file: action, settings, status, initiator, task
 * id, last error and UTC creation and update times.
 */
using Storage.Server.Contracts.Dlp;

namespace Storage.Server.Dal.Dlp.Entities
{
    public sealed class FileDlpProcessingEntity
    {
        public long Id { get; set; }
        public long DocumentId { get; set; }
        public long FileId { get; set; }
        public long? CustomerId { get; set; }
        public DlpScanActions Action { get; set; }
        public long DlpSettingsId { get; set; }
        public FileDlpProcessingStatus Status { get; set; }
        /// <summary>
        /// Attempts counts the tries so far, measured against the MaxAttempts cap stored on each
        /// row.
        /// </summary>
        public int Attempts { get; set; }
        public long? InitiatorUserId { get; set; }
        public int MaxAttempts { get; set; }
        public string? LastError { get; set; }
        public long? TaskId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }
}
