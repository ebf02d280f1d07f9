/*
 * Request that bundles an optional auth part and an optional message part.
 */
namespace Storage.Server.ChatServer.Contracts;

public sealed class ChatRequestMessage : RequestMessageBase
{
    public AuthRequestMessage Auth { get; set; }
    public ChatMessageRequest MessageRequest { get; set; }
}
