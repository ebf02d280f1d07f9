/*
 * Push payload for a chat message from a sender user to a recipient user, with message id, group
 * jid, chat id and an encryption flag.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.V2.Push
{
    public class ChatPushNotification
    {
        public string SenderName { get; set; }

        public string Text { get; set; }

        public User Recipient { get; set; }
        
        public User Sender { get; set; }
        
        public string MessageId { get; set; }
        
        public string GroupJid { get; set; }

        /// <summary>
        /// Badge starts at 1 and Sound at "default" unless a caller overrides them.
        /// </summary>
        public int Badge { get; set; } = 1;

        public string Sound { get; set; } = "default";

        public string ChatId { get; set; }

        public bool Encrypted { get; set; }

    }
}
