/*
 * Collects the filters, paging, sorting and access options for a document query, extending
 * GetWithAccessRights with its own fields. Most filters are nullable or arrays and default to
 * null, so a new instance sets none of them.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class GetDocument : GetWithAccessRights
    {
        public bool RequireReadAccess { get; set; }
        public long[] ReadableSpecialDirectoryIds { get; set; }
        public AdminSearchScope AdminScope { get; set; }
        public long[] Ids { get; set; }
        public long? Id { get; set; }
        public long? DirectoryId { get; set; }
        public long[] DirectoryIds { get; set; }
        public long[] FileIds { get; set; }
        public DirectoryType? DirectoryType { get; set; }
        /// <summary>
        /// Unlike DirectoryType above, this one is not nullable, so it holds the enum's zero value
        /// unless set.
        /// </summary>
        public DirectoryType ComputedScopeTypes { get; set; }
        public DirectoryType[] ExcludedDirectoryTypes { get; set; }
        public long[] ExcludedDirectoryRootIds { get; set; }
        public string Like { get; set; }
        /// <summary>
        /// Offset and Size are long here, while the directory query uses int.
        /// </summary>
        public long? Offset { get; set; }
        public long? Size { get; set; }
        public long? OwnerId { get; set; }
        public int? SortOrder { get; set; }
        public string SortField { get; set; }
        public string MimeType { get; set; }
        public string Extension { get; set; }
        public bool IsAdmin { get; set; }
        public bool IncludeHidden { get; set; }
        public List<SearchFileType> FileTypes { get; set; }
        public string NamePattern { get; set; }
        /// <summary>
        /// Each date range is two independent nullable bounds that can be set separately.
        /// </summary>
        public DateTime? CreatedFrom { get; set; }
        public DateTime? CreatedTo { get; set; }
        public DateTime? ModifiedFrom { get; set; }
        public DateTime? ModifiedTo { get; set; }
        public long[] DocumentOwnerIds { get; set; }
        public long[] ExcludedDocumentOwnerIds { get; set; }
        public long[] AccessGivenToUserIds { get; set; }
        public long[] AccessGrantedByUserIds { get; set; }
        /// <summary>
        /// Carries a whole directory object rather than just an id.
        /// </summary>
        public DocumentDirectory Current { get; set; }
        public long[] CategoryIds { get; set; }
    }
}
