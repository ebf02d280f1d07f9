/*
 * Carries a last read message id and an unread message count.
 */
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public class UnreadMessagesResponse
    {
        public long LastReadMessageId { get; set; }
        public int UnreadMessagesCount { get; set; }
    }
}
