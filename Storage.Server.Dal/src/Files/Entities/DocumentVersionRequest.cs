/*
 * Records one version operation requested by a user for a document, with a request id, an optional
 * result file id and metadata revision, and a creation time.
 */
using System;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DocumentVersionRequest
    {
        public long UserId { get; set; }

        public string RequestId { get; set; }

        public long DocumentId { get; set; }

        public DocumentVersionOperation Operation { get; set; }

        public long? ResultFileId { get; set; }

        public int? MetadataRevision { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
