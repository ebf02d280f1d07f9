/*
 * Paged query for a user id's chats, together with a list of group types.
 */
using Storage.Server.Contracts.Chat.V2;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public class ChatGetByUserIdRequest
    {
        public QueryPaging Paging { get; set; }
        public long UserId { get; set; }
        public List<string> GroupType { get; set; }
    }
}
