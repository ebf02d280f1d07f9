using Storage.Server.ChatServer.Services.Entities;

namespace Storage.Server.ChatServer.Messages;

/// <summary>
/// WebSocket Document Notification Message
/// </summary>
public sealed class WssDocumentNotificationMessage
{
    /// <summary>
    /// Server name
    /// </summary>
    public string Server { get; set; }

    /// <summary>
    /// WebSocket message
    /// </summary>
    public WsMessageType Type { get; set; }

    /// <summary>
    /// WebSocket document notification message
    /// </summary>
    public WsDocumentMessage DocumentMessage { get; set; } = null!;
}
