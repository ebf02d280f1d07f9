/*
 * Notification with its type fixed to MembershipChanged, reporting an action applied to an array
 * of chat users in the group with the given id.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class MembershipChangedNotification : Notification
    {
        [DataMember]
        public override NotificationType NotificationType => NotificationType.MembershipChanged;

        [DataMember]
        public long GroupId { get; set; }

        [DataMember]
        public ChatUser[] Users { get; set; }

        [DataMember]
        public ActionType Action { get; set; }
    }
}
