using System.Net.WebSockets;
using Storage.Server.Contracts.Models;

namespace Storage.Server.ChatServer.Web;

/// <summary>
/// Container
/// </summary>
public interface IWebSocketContainer
{
    /// <summary>
    /// Which kind of messages does the client support (responses --> different format)
    /// </summary>
    WebSocketMessageType MessageType { get; set; }

    /// <summary>
    /// Authorized user
    /// </summary>
    User? User { get; set; }

    /// <summary>
    /// Is allowed to call
    /// </summary>
    bool CanCall { get; }

    /// <summary>
    /// Вызывы в секунду
    /// </summary>
    int CallPerSecond { get; set; }

    /// <summary>
    /// increment
    /// </summary>
    int Increment();

    /// <summary>
    /// decrement
    /// </summary>
    int Decrement();

    /// <summary>
    /// Stop
    /// </summary>
    void Stop();

    /// <summary>
    /// To broadcast message
    /// </summary>
    bool Broadcast<T>(T message);

    /// <summary>
    /// Отправка байтов
    /// </summary>
    bool Broadcast(byte[] bytes);

    /// <summary>
    /// Открыт
    /// </summary>
    bool IsConnected { get; }
}
