using System.Collections.Generic;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Contacts
{
    /// <summary>
    /// One page of full-text document search hits.
    /// </summary>
    public sealed class SearchDocumentBatch
    {
        /// <summary>
        /// Documents found; an item is null when its hit no longer matches a document.
        /// </summary>
        public List<DocumentInfo> Items { get; set; }

        /// <summary>
        /// Hits the index returned for the page, before any were dropped; fewer than the page size
        /// means there are no more.
        /// </summary>
        public int SourceCount { get; set; }
    }
}
