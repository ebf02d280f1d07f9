/*
 * Notification whose type is fixed to TokenInvalid; it carries no other data.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class InvalidTokenNotification : Notification
    {
        public override NotificationType NotificationType => NotificationType.TokenInvalid; 
    }
}
