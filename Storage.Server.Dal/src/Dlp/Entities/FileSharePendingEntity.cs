/*
 * Holds a pending action on a document's file, with the DLP action, user id, original request as
 * JSON, status, last error and UTC times.
 */
using Storage.Server.Contracts.Dlp;

namespace Storage.Server.Dal.Dlp.Entities
{
    public sealed class FileSharePendingEntity
    {
        public long Id { get; set; }

        public long DocumentId { get; set; }

        public long FileId { get; set; }

        public long? CustomerId { get; set; }

        public DlpScanActions Action { get; set; }

        public FilePendingActionType PendingAction { get; set; }

        public long? UserId { get; set; }

        /// <summary>
        /// Defaults to null!, so every row must be given its request JSON.
        /// </summary>
        public string RequestJson { get; set; } = null!;

        public FileSharePendingStatus Status { get; set; }

        public string? LastError { get; set; }

        public DateTime CreatedAtUtc { get; set; }

        public DateTime UpdatedAtUtc { get; set; }
    }
}
