/*
 * Push payload addressed to a user, with message text, message id and room jid.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.Push
{
    public class PushMessage
    {
        public User User { get; set; }
        public string Message { get; set; }
        public string MessageId { get; set; }
        public string RoomJid { get; set; }
    }
}
