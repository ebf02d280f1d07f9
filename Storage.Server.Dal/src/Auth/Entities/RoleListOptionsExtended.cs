/*
 * Extends role listing with filters by type, user, parent, customer and ids to skip, numeric and
 * date windows for change and creation, and sorting.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth.Entities
{
    public class RoleListOptionsExtended : RoleListOptions
    {
        public List<RoleType>? Types { get; set; }

        public List<long>? UserIds { get; set; }

        public List<long>? ParentIds { get; set; }

        public int? FromRange { get; set; }

        public int? ToRange { get; set; }

        public DateTime? ChangeFrom { get; set; }

        public DateTime? ChangeTo { get; set; }

        public DateTime? CreateFrom { get; set; }

        public DateTime? CreateTo { get; set; }

        public RoleSortField SortField { get; set; }

        /// <summary>
        /// An integer order rather than the SortMode used by other requests; null leaves it unset.
        /// </summary>
        public int? SortOrder { get; set; }

        public List<int>? CustomerIds { get; set; }

        public List<long>? SkipIds { get; set; }
    }
}
