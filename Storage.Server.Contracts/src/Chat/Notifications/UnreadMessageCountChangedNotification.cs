/*
 * Notification with its type fixed to UnreadMessagesCountChanged, reporting the last read message
 * id and the unread message count for an interlocutor id.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
   [DataContract]
   public class UnreadMessageCountChangedNotification : Notification
   {
      public override NotificationType NotificationType => NotificationType.UnreadMessagesCountChanged;

      [DataMember]
      public long InterlocutorId { get; set; }
      [DataMember]
      public long LastReadMessageId { get; set; }
      [DataMember]
      public int UnreadMessagesCount { get; set; }
   }
}
