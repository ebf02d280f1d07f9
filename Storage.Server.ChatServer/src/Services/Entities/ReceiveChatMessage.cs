namespace Storage.Server.ChatServer.Services.Entities;

/// <summary>
/// Envelope of type <see cref="ChatMessageType.Receive"/>: a chat message handed to its recipient.
/// </summary>
public sealed class ReceiveChatMessage : CommonChatMessage
{
    /// <summary>
    /// The message delivered.
    /// </summary>
    public ContentChatMessage Message { get; set; }
}
