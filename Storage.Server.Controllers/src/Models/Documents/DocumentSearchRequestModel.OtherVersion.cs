/*
 * Holds the filters of a document and directory search, bound from the query for GET and from the
 * body for POST. Offset and Size come from PagingRequest. Both date periods default to Unlimited,
 * CustomScopes is split into single types by the controller, and a null IncludeHidden counts as
 * false.
 */
using Storage.Server.Contracts.Files;
using Storage.Server.Controllers.Controllers.Entities;

namespace Storage.Server.Controllers.Models.Documents
{
    public class DocumentSearchRequestModel : PagingRequest
    {
        /// <summary>
        /// Содержится в Title, Description
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Содержится в Title
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Содержится в тексте документа
        /// </summary>
        public string Contents { get; set; }

        /// <summary>
        /// Passed only to the document search, not to the directory search.
        /// </summary>
        public bool ExactMatch { get; set; }

        public long? Id { get; set; }

        /// <summary>
        /// Passed only to the document search, not to the directory search.
        /// </summary>
        public string Field { get; set; }

        public SearchScope? Scope { get; set; }

        public DirectoryType[] CustomScopes { get; set; }

        public SearchDateRangePeriod CreationDate { get; set; } = SearchDateRangePeriod.Unlimited;

        public DateTime? CreationDateFrom { get; set; }

        public DateTime? CreationDateTo { get; set; }

        public SearchDateRangePeriod ModificationDate { get; set; } = SearchDateRangePeriod.Unlimited;

        public DateTime? ModificationDateFrom { get; set; }

        public DateTime? ModificationDateTo { get; set; }

        public long[] FileTypes { get; set; }

        public bool? IncludeHidden { get; set; }

        public string Owner { get; set; }

        public long[] OwnerIds { get; set; }

        public long[] AccessGivenToUserIds { get; set; }

        public long[] AccessGrantedByUserIds { get; set; }

        public long[] CategoryIds { get; set; }
    }
}
