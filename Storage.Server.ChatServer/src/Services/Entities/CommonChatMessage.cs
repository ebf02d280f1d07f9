/*
 * JSON envelope exchanged with clients: a request id, a message type, and optional auth, document
 * and error sections.
 */
namespace Storage.Server.ChatServer.Services.Entities;

public class CommonChatMessage
{
    public string RequestId { get; set; }
    public ChatMessageType Type { get; set; }
    public AuthChatMessage Auth { get; set; }
    public WsDocumentMessage DocumentMessage { get; set; }
    public ErrorChatMessage Error { get; set; }
}
