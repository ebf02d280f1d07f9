/*
 * Abstract base shared by MessageSentNotification and RoomCreatedNotification, carrying the
 * sender's unique id and a resulting id.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
   [DataContract]
   public abstract class BaseItemCreatedNotification : Notification
   {
      [DataMember]
      public string SenderUniqueId { get; set; }
      [DataMember]
      public long ResultedId { get; set; }
   }
}
