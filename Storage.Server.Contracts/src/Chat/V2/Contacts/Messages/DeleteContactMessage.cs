/*
 * Message listing the ids of the contacts it asks to delete.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class DeleteContactMessage
    {
        public ICollection<long> Ids { get; set; }
    }
}
