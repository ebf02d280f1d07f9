/*
 * Notification with its type fixed to MessageChanged, carrying the affected text message and the
 * action type applied to it.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class MessageChangedNotification : Notification
    {
        [DataMember]
        public override NotificationType NotificationType => NotificationType.MessageChanged;

        [DataMember]
        public TextMessage Message { get; set; }

        [DataMember]
        public ActionType Action { get; set; }
    }
}
