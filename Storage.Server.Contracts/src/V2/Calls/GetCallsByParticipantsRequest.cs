/*
 * Requests a page of calls, filtered by a list of participant user ids.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.V2.Calls
{
    public class GetCallsByParticipantsRequest
    {
        public Chat.V2.QueryPaging Paging { get; set; }

        public List<long> UserIds { get; set; }
    }
}
