/*
 * Notification about a change to a chat member, with its type fixed to MemberChanged, carrying the
 * action type, the affected member, and that member's last read message id and unread count.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class MemberChangedNotification : Notification
    {
        [DataMember]
        public override NotificationType NotificationType => NotificationType.MemberChanged;

        [DataMember]
        public ActionType Action { get; set; }

        [DataMember]
        public Entities.ChatMember Member { get; set; }

        [DataMember]
        public long LastReadMessageId { get; set; }

        [DataMember]
        public int UnreadMessagesCount { get; set; }
    }
}
