/*
 * Wraps one accepted WebSocket with the user it belongs to and a device id, and sends data to it.
 * Broadcast<T> turns the message into JSON and then UTF-8 bytes, and Send writes them as one final
 * frame of the configured MessageType. Sends lock on the socket object itself, the same object
 * WsChatClientContainer locks, so writes from different threads do not interleave on one socket.
 */
using System.Text;
using Newtonsoft.Json;
using Storage.Server.Contracts.Models;

// ReSharper disable AccessToDisposedClosure

namespace Storage.Server.ChatServer.Web;

/// <summary>
///     Websocket container
/// </summary>
public sealed class WebSocketContainer : IDisposable, IWebSocketContainer
{
    private readonly object _sync = new();
    private int _currentCallPerSeconds;

    private int _count;

    internal readonly System.Net.WebSockets.WebSocket WebSocket;

    /// <summary>
    /// Create instance
    /// </summary>
    /// <param name="socket"></param>
    /// <param name="obj"></param>
    /// <param name="deviceUid"></param>
    /// <param name="callPerSecond"></param>
    public WebSocketContainer(System.Net.WebSockets.WebSocket socket, User obj, string deviceUid = null,
        int callPerSecond = 24)
    {
        CallPerSecond = callPerSecond;
        WebSocket = socket;
        User = obj;
        // Without a device uid a new GUID string is used, so each such container gets its own key;
        // the registry keys by this Uid only when User is null.
        Uid = deviceUid ?? Guid.NewGuid().ToString();
    }

    /// <inheritdoc />
    public User User { get; set; }

    /// <summary>
    ///     Можно ли обращаться к сервису
    /// </summary>
    public bool CanCall => _currentCallPerSeconds <= CallPerSecond;

    /// <inheritdoc />
    public int CallPerSecond { get; set; }

    /// <summary>
    /// Тип сообщения
    /// </summary>
    public System.Net.WebSockets.WebSocketMessageType MessageType { get; set; }

    internal string Uid { get; set; }

    public int Increment()
    {
        lock (_sync)
        {
            _currentCallPerSeconds = 0;
            _currentCallPerSeconds++;
            return Interlocked.Increment(ref _count);
        }
    }

    public int Decrement()
    {
        lock (_sync)
            return Interlocked.Decrement(ref _count);
    }

    /// <summary>
    /// Stop
    /// </summary>
    public void Stop()
    {
        // Close the connection
        WebSocket?.Dispose();
    }

    /// <inheritdoc />
    public bool Broadcast<T>(T message)
    {
        // A socket that is not Open, or a null message, returns false and sends nothing;
        // Broadcast(byte[]) makes no such state check.
        if (WebSocket.State != System.Net.WebSockets.WebSocketState.Open || message == null)
            return false;

        string json = JsonConvert.SerializeObject(message);
        byte[] buffer = Encoding.UTF8.GetBytes(json);
        return Send(buffer);
    }

    private bool Send(byte[] bytes)
    {
        lock (WebSocket)
        {
            ArraySegment<byte>? buffer = new ArraySegment<byte>(bytes, 0, bytes.Length);
            // Wait(1000) blocks for up to one second, and Send returns true whether or not the
            // send finished in that time.
            WebSocket.SendAsync(buffer.Value, MessageType, true, CancellationToken.None).Wait(1000);
            return true;
        }
    }

    /// <inheritdoc />
    public bool Broadcast(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        return Send(bytes);
    }

    public bool IsConnected => WebSocket.State == System.Net.WebSockets.WebSocketState.Open;

    /// <summary>
    ///     Dispose
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
