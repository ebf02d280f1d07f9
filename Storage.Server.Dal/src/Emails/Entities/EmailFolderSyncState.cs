/*
 * A per-folder snapshot of UidValidity, UidNext, message count and HighestModSeq, stamped with the
 * time of the last sync.
 */
using System;

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailFolderSyncState
    {
        public long FolderId { get; set; }
        public long UidValidity { get; set; }
        public long UidNext { get; set; }
        public int MessageCount { get; set; }
        public long HighestModSeq { get; set; }
        public DateTime LastSyncAt { get; set; }
    }
}
