/*
 * Message asking to add members, by jid, to group GroupUid on behalf of owner OwnerId.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.Messages
{
    public sealed class AddChatMemberMessage
    {
        public long OwnerId { get; set; }
        public List<string> MemberJds { get; set; }
        public string GroupUid { get; set; }
    }
}
