/*
 * Message to invite a list of contact ids into a group on behalf of an owner id.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class InviteContactsExMessage
    {
        public List<long> ContactIds { get; set; }
        public long OwnerId { get; set; }
        public string GroupUid { get; set; }
    }
}
