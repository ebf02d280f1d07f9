 /*
  * Notification that a chat command succeeded, with its type fixed to CommandSuccess, carrying the
  * sender's unique id.
  */
 using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
   [DataContract]
   public class CommandSuccessNotification : Notification
   {
      public override NotificationType NotificationType => NotificationType.CommandSuccess;

      [DataMember]
      public string SenderUniqueId { get; set; }
   }
}
