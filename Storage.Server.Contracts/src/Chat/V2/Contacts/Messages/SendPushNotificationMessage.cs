/*
 * Wraps one ChatPushNotification; null! only silences nullable warnings, so the property stays
 * null until it is assigned.
 */
using Storage.Server.Contracts.Chat.V2.Push;

namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public class SendPushNotificationMessage
    {
        public ChatPushNotification Message { get; set; } = null!;
    }
}
