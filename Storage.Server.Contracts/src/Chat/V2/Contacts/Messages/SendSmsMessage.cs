/*
 * Message with an already parsed phone number and the SMS text.
 */
namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class SendSmsMessage
    {
        public string ParsedPhone { get; set; }
        public string TextMessage { get; set; }
    }
}
