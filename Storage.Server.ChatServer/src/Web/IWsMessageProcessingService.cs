using Storage.Server.ChatServer.Services;
using Storage.Server.ChatServer.Services.Entities;

namespace Storage.Server.ChatServer.Web;

/// <summary>
/// Message Processing
/// </summary>
public interface IWsMessageProcessingService
{
    /// <summary>
    /// Get message
    /// </summary>
    WsCommonMessage GetMessage(byte[] bytes);

    /// <summary>
    /// Обработка сообщений
    /// </summary>
    ProcessingResponse Process(WsCommonMessage message, WebSocketContainer from, string? authCookie = null);

    /// <summary>
    /// Process for first client message
    /// </summary>
    ProcessingResponse Process(byte[] bytes, WebSocketContainer from, string? authCookie = null);
}
