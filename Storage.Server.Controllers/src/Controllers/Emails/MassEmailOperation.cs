/*
 * Carries the request data for a bulk action on email messages, naming the target folder, message
 * ids, label ids, read, enabled and favorite flags, a from/to id pair and external ids.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Controllers.Emails
{
    public sealed class MassEmailOperation
    {
        public long FolderId { get; set; }
        public long[] Ids { get; set; }
        public long[] LabelIds { get; set; }
        public bool WasRead { get; set; }
        public bool Enabled { get; set; }
        public bool IsFavorite { get; set; }
        public long FromId { get; set; }
        public long ToId { get; set; }
        public List<long> ExternalIds { get; set; }
    }
}
