/*
 * Requests a page of calls for a single user id.
 */
namespace Storage.Server.Contracts.V2.Calls
{
    public class GetUserCallsRequest
    {
        public Chat.V2.QueryPaging Paging { get; set; }

        public long UserId { get; set; }
    }
}
