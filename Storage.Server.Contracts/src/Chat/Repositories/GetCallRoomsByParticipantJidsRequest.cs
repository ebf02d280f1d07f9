/*
 * Paged query for call rooms matching a list of participant jids, along with a user jid.
 */
using Storage.Server.Contracts.Chat.V2;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public sealed class GetCallRoomsByParticipantJidsRequest
    {
        public List<string> Jids { get; set; }
        public string UserJid { get; set; }
        public QueryPaging Paging { get; set; }
    }
}
