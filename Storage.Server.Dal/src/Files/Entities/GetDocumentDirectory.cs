/*
 * Collects the filters, paging and loading options for a directory query on top of
 * GetWithAccessRights. Reference fields default to null and booleans to false, so a new instance
 * enables no option.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class GetDocumentDirectory : GetWithAccessRights
    {
        public long[] Ids { get; set; }
        public DirectoryType? Type { get; set; }
        public DirectoryType[] ExcludedDirectoryTypes { get; set; }
        public long[] ExcludedDirectoryRootIds { get; set; }
        public long[] ReadableRootIds { get; set; }
        public bool IsRecursive { get; set; }
        public bool IsDelete { get; set; }
        public bool OnlyChildren { get; set; }
        public bool OnlyIds { get; set; }
        public string Like { get; set; }
        public string Name { get; set; }
        public long? ParentId { get; set; }
        /// <summary>
        /// HasNotRights is a nullable bool, so it can be true, false or unset, unlike the plain
        /// flags around it.
        /// </summary>
        public bool? HasNotRights { get; set; }
        /// <summary>
        /// Size and Offset are int here, while the document query uses long.
        /// </summary>
        public int? Size { get; set; }
        public int? Offset { get; set; }
        public bool SharedToMe { get; set; }
        public bool SharedByMe { get; set; }
        public bool IncludeHidden { get; set; }
        public bool UseSearchFilters { get; set; }
        public AdminSearchScope AdminScope { get; set; }
        public bool SortByCreationDate { get; set; }
        /// <summary>
        /// The id lists from here on are List&lt;long&gt;, whereas Ids, ExcludedDirectoryRootIds
        /// and ReadableRootIds above are arrays.
        /// </summary>
        public List<long> ScopeParentIds { get; set; }
        public List<long> ScopeDirectoryIds { get; set; }
        public string NamePattern { get; set; }
        /// <summary>
        /// Date bounds use the fully qualified System.DateTime because this file does not import
        /// System.
        /// </summary>
        public System.DateTime? CreatedFrom { get; set; }
        public System.DateTime? CreatedTo { get; set; }
        public System.DateTime? ModifiedFrom { get; set; }
        public System.DateTime? ModifiedTo { get; set; }
        public List<long> OwnerIds { get; set; }
        public List<long> ExcludedOwnerIds { get; set; }
        public List<long> AccessGivenToUserIds { get; set; }
        public List<long> AccessGrantedByUserIds { get; set; }
        public bool LoadHiddenFlag { get; set; }
        public bool LoadExcludedFlag { get; set; }
        public long? OwnerId { get; set; }
        public List<long> CategoryIds { get; set; }
    }
}
