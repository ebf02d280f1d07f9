using System.Net.WebSockets;

namespace Storage.Server.ChatServer.Web;

/// <summary>
/// Registry
/// </summary>
public interface IWsClientRegistry : IDisposable
{
    /// <summary>
    /// Create individual container
    /// </summary>
    public WebSocketContainer CreateContainer(string? token, WebSocket client, IWsMessageProcessingService messageProcessingService);

    /// <summary>
    /// Create individual container and register it
    /// </summary>
    public WebSocketContainer CreateAndRegister(WebSocket client, WebSocketContainer webSocketClient, IWsMessageProcessingService messageProcessingService);

    /// <summary>
    /// Register individual container with token
    /// </summary>
    public WebSocketContainer Register(WebSocket client, string? token, IWsMessageProcessingService messageProcessingService);

    /// <summary>
    /// Create individual container only with key
    /// </summary>
    public WebSocketContainer CreateContainer(string key);

    /// <summary>
    /// Send to key 
    /// </summary>
    public void Send(string key, byte[] bytes);

    /// <summary>
    /// Stop all containers
    /// </summary>
    public void Stop();
}
