/*
 * Chat message request: sender, recipient, chat id and text, plus the inherited request id.
 */
namespace Storage.Server.ChatServer.Contracts;

public sealed class ChatMessageRequest : RequestMessageBase
{
    public string From { get; set; }
    public string To { get; set; }
    public string ChatId { get; set; }
    public string Text { get; set; }
}
