/*
 * Lists a room by id and name with its owner's jid and the jids of its members.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    public class ChatRoomMembers
    {
        public long RoomId { get; set; }
        public string RoomName { get; set; }
        public string OwnerJid { get; set; }
        public List<string> MembersJid { get; set; }
    }
}
