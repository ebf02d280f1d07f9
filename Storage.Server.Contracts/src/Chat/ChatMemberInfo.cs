/*
 * Data contract pairing a chat member with that member's unread message count and the id of the
 * last message they read.
 */
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public class ChatMemberInfo
    {
        [DataMember]
        public Chat.Entities.ChatMember Member { get; set; }

        [DataMember]
        public int UnreadCount { get; set; }

        [DataMember]
        public long LastReadMessageId { get; set; }
    }
}
