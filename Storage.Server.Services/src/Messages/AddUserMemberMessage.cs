/*
 * Message adding members by jid for owner OwnerId, with no group named.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.Messages
{
    public sealed class AddUserMemberMessage
    {
        public long OwnerId { get; set; }
        public List<string> MemberJds { get; set; }
    }
}
