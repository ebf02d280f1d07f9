/*
 * Notification that delivers an incoming text message to a recipient id, with its type fixed to
 * IncomeMessage, along with a last read message id and an unread message count.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
   public class IncomeMessageNotification : Notification
   {
      [DataMember]
      public override NotificationType NotificationType => NotificationType.IncomeMessage; 

      [DataMember]
      public long RecepientId { get; set; }

      [DataMember]
      public TextMessage Message { get; set; }

        [DataMember]
        public long LastReadMessageId { get; set; }

        [DataMember]
        public int UnreadMessagesCount { get; set; }
   }
}
