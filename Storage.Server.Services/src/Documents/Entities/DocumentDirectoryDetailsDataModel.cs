/*
 * Carries document statistics for one directory: its id, the latest document date or null, and
 * total and new document counts.
 */
using System;

namespace Storage.Server.Services.Documents.Entities
{
    public sealed class DocumentDirectoryDetailsDataModel
    {
        public long Id { get; set; }
        public DateTime? MaxDocumentDate { get; set; }
        public int DocumentCount { get; set; }
        public int NewDocumentCount { get; set; }
    }
}
