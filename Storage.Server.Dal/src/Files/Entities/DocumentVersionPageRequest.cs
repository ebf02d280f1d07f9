/*
 * Describes a page of versions for one document: an optional timestamp and file id cursor plus a
 * count.
 */
using System;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DocumentVersionPageRequest
    {
        public long DocumentId { get; set; }

        public DateTime? AfterTimestamp { get; set; }

        public long? AfterFileId { get; set; }

        public int Count { get; set; }
    }
}
