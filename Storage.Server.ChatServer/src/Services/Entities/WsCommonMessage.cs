namespace Storage.Server.ChatServer.Services.Entities;

/// <summary>
/// Common Message
/// </summary>
public class WsCommonMessage
{
    /// <summary>
    /// Request Id
    /// </summary>
    public string? RequestId { get; set; }

    /// <summary>
    /// type of possible messages
    /// </summary>
    public WsMessageType Type { get; set; }


    /// <summary>
    /// Auth message
    /// </summary>
    public AuthChatMessage? Auth { get; set; }

    /// <summary>
    /// Document message
    /// </summary>
    public WsDocumentMessage? DocumentMessage { get; set; }

    /// <summary>
    /// Error message
    /// </summary>
    public ErrorChatMessage? Error { get; set; }
}
