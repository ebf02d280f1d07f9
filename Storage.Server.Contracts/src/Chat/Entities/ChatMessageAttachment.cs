/*
 * Attachment reference of a message: its id and content type.
 */
namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class ChatMessageAttachment
    {
        public long Id { get; set; }
        public ChatContentType Type { get; set; }
    }
}
