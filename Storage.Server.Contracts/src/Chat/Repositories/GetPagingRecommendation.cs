/*
 * Pairs an owner id with paging settings for a recommendation query.
 */
using Storage.Server.Contracts.Chat.V2;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public class GetPagingRecommendation
    {
        public long OwnerId { get; set; }
        public QueryPaging Paging { get; set; }
    }
}
