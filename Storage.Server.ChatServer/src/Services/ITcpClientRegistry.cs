using System;
using System.Net.Sockets;

namespace Storage.Server.ChatServer.Services;

/// <summary>
/// Keeps connections keyed by user; Add returns null when the token is invalid.
/// </summary>
public interface ITcpClientRegistry : IDisposable
{
    /// <summary>
    /// Регистрация клиента.
    /// </summary>
    TcpChatClientContainer? Add(TcpClient client, string token, IMessageProcessingService messageProcessingService);
    
    /// <summary>
    /// Returns null when no connection is registered under the key.
    /// </summary>
    TcpChatClientContainer? Get(string key);
    
    /// <summary>
    /// Отправка клиенту.
    /// </summary>
    void Send(string key, byte[] bytes);

    /// <summary>
    /// Запуск клиентских задач.
    /// </summary>
    void Start();
    
    /// <summary>
    /// Остановка клиентских задач.
    /// </summary>
    void Stop();
}
