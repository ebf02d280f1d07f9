namespace Storage.Server.ChatServer.Services.Entities;

/// <summary>
/// Error Response Message
/// </summary>
public sealed class ErrorChatMessage
{
    /// <summary>
    /// Response type
    /// </summary>
    public WsMessageType Type => WsMessageType.BadRequest;

    /// <summary>
    /// error message
    /// </summary>
    public string? Error { get; set; }
}
