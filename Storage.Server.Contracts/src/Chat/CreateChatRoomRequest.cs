/*
 * Request to create a chat room from an owner member and the jids of the other members.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    public class CreateChatRoomRequest
    {
        public ChatRoomMember Owner { get; set; }
        public List<string> MembersJid { get; set; }
    }
}
