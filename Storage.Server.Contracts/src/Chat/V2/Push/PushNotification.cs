/*
 * Generic push payload combining display fields with group, message, chat and sender identifiers,
 * tagged with a PushNotificationType. Unlike ChatPushNotification it sets no defaults, so Badge
 * starts at 0 and Sound at null.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.V2.Push
{
    public class PushNotification
    {
        public string Title { get; set; }

        public string Body { get; set; }

        public string Sound { get; set; }

        public int Badge { get; set; }

        public bool Encrypted { get; set; }

        public int Timestamp { get; set; }

        public string GroupUid { get; set; }

        public string MessageId { get; set; }

        public string ChatId { get; set; }

        public string SenderLogin { get; set; }

        public string SenderJid { get; set; }

        public PushNotificationType PushNotificationType { get; set; }
    }
}
