/*
 * Creation result with its type fixed to RoomCreatedResult; the sender id and resulting id come
 * from BaseItemCreatedNotification.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
   [DataContract]
   public class RoomCreatedNotification : BaseItemCreatedNotification
   {
      [DataMember]
      public override NotificationType NotificationType => NotificationType.RoomCreatedResult;
   }
}
