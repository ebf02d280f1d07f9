/*
 * Creation result with its type fixed to MessageSentResult; the sender id and resulting id come
 * from BaseItemCreatedNotification.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
   [DataContract]
   public class MessageSentNotification : BaseItemCreatedNotification
   {
      [DataMember]
      public override NotificationType NotificationType => NotificationType.MessageSentResult;
   }
}
