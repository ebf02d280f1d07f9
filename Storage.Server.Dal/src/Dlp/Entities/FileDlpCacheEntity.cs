/*
 * Caches a DLP scan outcome for file content identified by hash and size, with the customer,
 * action, settings id, status, last error and last UTC check time.
 */
using Storage.Server.Contracts.Dlp;

namespace Storage.Server.Dal.Dlp.Entities
{
    public sealed class FileDlpCacheEntity
    {
        public long Id { get; set; }

        public string Hash { get; set; } = null!;

        public long Size { get; set; }

        public long? CustomerId { get; set; }

        public DlpScanActions Action { get; set; }

        public long DlpSettingsId { get; set; }

        public FileDlpProcessingStatus Status { get; set; }

        public string? LastError { get; set; }

        public DateTime LastCheckedAtUtc { get; set; }
    }
}
