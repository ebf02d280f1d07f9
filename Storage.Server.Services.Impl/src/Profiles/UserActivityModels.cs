/*
 * Shapes for paged user activity statistics: the request adds a sort field and order to base
 * paging, and the response adds a Total row beside the paged items.
 */
using Storage.Server.Dal.Core.Entities;
using Storage.Server.Services.Common;

namespace Storage.Server.Services.Impl.Profiles
{
    public sealed class UserActivityRequest : BasePagedRequest
    {
        public UserActivitySort SortField { get; set; }
        public int SortOrder { get; set; }
    }

    public class UserActivityResponse : BasePagedResponse<UserActivityItem>
    {
        public UserActivityItem Total { get; set; }
    }

    public sealed class UserActivityItem
    {
        public DateTime? Date { get; set; }
        /// <summary>
        /// Counters start at zero, so an item without data reports zeros.
        /// </summary>
        public long Visitors { get; set; } = 0;
        public long Auths { get; set; } = 0;
        public long Documents { get; set; } = 0;
        public long Files { get; set; } = 0;

    }
}
