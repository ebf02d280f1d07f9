/*
 * Notification with its type fixed to StatusChanged that carries the chat user whose status
 * changed.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class MemberStatusChangedNotification : Notification
    {
        public override NotificationType NotificationType => NotificationType.StatusChanged;

        [DataMember]
        public ChatUser Member { get; set; }
    }
}
