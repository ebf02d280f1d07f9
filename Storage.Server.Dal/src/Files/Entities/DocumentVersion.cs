/*
 * Holds one version of a document, pointing at its file, an optional changes file and revision,
 * and the document's current file.
 */
using System;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DocumentVersion
    {
        public long Id { get; set; }
        public long FileId { get; set; }
        public long? Number { get; set; }
        public long? ChangesFileId { get; set; }
        public long Size { get; set; }
        public long OwnerId { get; set; }
        public DateTime Date { get; set; }
        public long CurrentFileId { get; set; }
        public long? RevisionId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// True when this version's FileId equals CurrentFileId, for example FileId 7 and
        /// CurrentFileId 7.
        /// </summary>
        public bool IsCurrent => CurrentFileId == FileId;

        public DocumentVersionSource Source { get; set; }
        public long? AuthorId { get; set; }
        public long? RestoredFrom { get; set; }
        public int MetadataRevision { get; set; }
    }
}
