/*
 * Wraps a list of chat room info entries under a single Rooms member.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    public class ChatRoomData
    {
        [DataMember]
        public List<Entities.ChatRoomInfo> Rooms { get; set; }
    }
}
