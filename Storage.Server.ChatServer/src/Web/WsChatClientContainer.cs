/*
 * Groups all WebSocket connections of one user and runs their read and broadcast loops. Add starts
 * a Process task for each connection. That task reads one message at a time, passes it to the
 * message processing service and writes the reply back to the same socket. Broadcast sends queued
 * messages to every connection in parallel. BroadcastSync only stores the newest message, which
 * the shared SendSyncLast loop picks up every 50 ms, so values replaced before then are never
 * sent. Connections that fail or close are removed under _sync, and _isRun controls every loop;
 * Stop and Dispose clear it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Storage.Server.ChatServer.Services;
using Storage.Server.ChatServer.Services.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;

namespace Storage.Server.ChatServer.Web;

/// <summary>
///     container controller
/// </summary>
public sealed class WsChatClientContainer : IDisposable
{
    private readonly IWsMessageProcessingService _messageProcessingService;
    private readonly ILogger _logger;

    /// <summary>
    ///     Create container
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="messageProcessingService"></param>
    /// <param name="logger"></param>
    public WsChatClientContainer(User obj, IWsMessageProcessingService messageProcessingService,
        ILogger<WsChatClientContainer> logger)
    {
        Obj = obj;
        _messageProcessingService = messageProcessingService;
        _logger = logger;
        // The dictionary is not thread safe. It is changed under _sync in StartClient,
        // RemoveClient, SendSyncLast and Ping.
        Clients = new Dictionary<WebSocketContainer, Task>();
    }

    /// <summary>
    /// Keys are connection containers; each value is the task running Process for that connection.
    /// </summary>
    public Dictionary<WebSocketContainer, Task> Clients { get; }

    /// <summary>
    /// The user shared by every connection here; it is null for containers keyed by a device Uid,
    /// which is why logs use Obj?.Id.
    /// </summary>
    public User Obj { get; private set; }


    /// <summary>
    ///     Close connection
    /// </summary>
    public void Clear()
    {
        // Only sockets still Open are disposed; a Process loop whose socket was disposed finds it
        // not Open on its next pass and leaves through RemoveClient.
        foreach (KeyValuePair<WebSocketContainer, Task> item in Clients)
            try
            {
                System.Net.WebSockets.WebSocket client = item.Key.WebSocket;

                if (client.State == System.Net.WebSockets.WebSocketState.Open)
                    client.Dispose();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
            }

        Clients.Clear();
    }

    /// <summary>
    ///     Add device
    /// </summary>
    /// <param name="client"></param>
    public void Add(WebSocketContainer client)
    {
        StartClient(client);
    }

    private void StartClient(WebSocketContainer client)
    {
        lock (_sync)
        {
            // The task is created cold and started only after it is stored in Clients, so Process
            // never runs for a client missing from the dictionary.
            Task task = new(() => { Process(client); });
            Clients[client] = task;

            // A single SendSyncLast loop serves all connections; a new one is created only when
            // none is running.
            if (_sendTask == null || _sendTask.IsCompleted)
                _sendTask = new Task(SendSyncLast);
            // _isRun must be true before the tasks start, or their while loops would exit at once.
            _isRun = true;
            task.Start();
            // Only a task created just above is still in the Created state; a loop that is already
            // running is left alone.
            if (_sendTask.Status == TaskStatus.Created)
                _sendTask.Start();
        }
    }

    private void Process(WebSocketContainer client)
    {
        // Each pass handles exactly one whole message: read, process, reply.
        while (_isRun)
            try
            {
                System.Net.WebSockets.WebSocket? clientWebSocket = client.WebSocket;

                if (clientWebSocket.State != System.Net.WebSockets.WebSocketState.Open)
                {
                    _logger.LogError("Connection was closed {WebSocketState}; UserId:{ObjId}",
                        clientWebSocket.State, Obj?.Id);
                    RemoveClient(client);
                    break;
                }

                // ReadBytes blocks until a whole message arrives, with a limit of 4096 bytes; a
                // longer message aborts the socket and returns an empty array with status
                // MessageTooBig.
                var bytes = clientWebSocket.ReadBytes(out System.Net.WebSockets.WebSocketCloseStatus? status, 1024 * 4);

                // status is set both for an oversize message and for a close frame sent by the
                // peer.
                if (status != null)
                {
                    _logger.LogError("Connection status {WebSocketCloseStatus};UserId:{ObjId}",
                        status, Obj?.Id);

                    RemoveClient(client);
                }

                // The reply goes back only to the socket the request came from, using that
                // connection's MessageType; Send skips it if the socket is no longer Open or the
                // bytes are null.
                ProcessingResponse? answer = _messageProcessingService.Process(bytes.ToArray(), client);

                Send(clientWebSocket, client.MessageType, answer.Bytes);
            }
            catch (SocketException e)
            {
                _logger.LogError("UserId: {ObjId};{Message};{SocketExceptionMessage}", Obj?.Id, e.Message, e);
                // Only this socket error code ends the loop; any other socket error is logged and
                // the loop reads again.
                if (e.ErrorCode == 10054)
                {
                    RemoveClient(client);
                    break;
                }
            }
            catch (Exception ex)
            {
                string messageEx = ex.ToString();
                // The text "closed" is searched for in the whole ToString output, including inner
                // exceptions and the stack trace; any other exception is logged and the loop goes
                // on.
                if (messageEx.Contains("closed"))
                {
                    _logger.LogError("Close connection Obj:{ObjId},{ExMessage}", Obj?.Id, ex.Message);
                    RemoveClient(client);
                    break;
                }

                _logger.LogError(ex, "{Message}", messageEx);
            }
    }

    private void RemoveClient(WebSocketContainer client)
    {
        lock (_sync)
        {
            // The service is notified on every call, even when the client was already removed, so
            // one connection may produce more than one CloseConnection message.
            _messageProcessingService.Process(new WsCommonMessage { Type = WsMessageType.CloseConnection }, client);
            if (Clients.ContainsKey(client))
            {
                var taskClient = Clients[client];
                Clients.Remove(client);
                // Going through SaveDispose matters here: RemoveClient is usually called from the
                // client's own Process task, and disposing a task that is still running throws,
                // which is swallowed instead of escaping while _sync is held.
                SaveDispose(taskClient);
                SaveDispose(client.WebSocket);
            }
        }
    }

    private static void SaveDispose(IDisposable task)
    {
        try
        {
            // The using declaration disposes the argument when the block ends and skips it if it
            // is null; any exception from Dispose is dropped.
            using var data = task;
        }
        catch
        {
            // do nothing
        }
    }

    /// <summary>
    ///     Start processing
    /// </summary>
    public void Start()
    {
        // The unlocked check is a shortcut; _isRun is read again under _sync so that two callers
        // cannot both restart the clients.
        if (!_isRun)
            lock (_sync)
            {
                if (_isRun)
                    return;
                // StartClient takes _sync again, and because Monitor locks are reentrant this
                // nested lock does not block.
                foreach (KeyValuePair<WebSocketContainer, Task> item in Clients)
                    StartClient(item.Key);
            }
    }

    /// <summary>
    ///     Stop socket
    /// </summary>
    public void Stop()
    {
        // Clearing _isRun first makes the Process and SendSyncLast loops stop at their next check;
        // then each container is disposed and the dictionary is emptied under _sync.
        _isRun = false;

        lock (_sync)
        {
            foreach (KeyValuePair<WebSocketContainer, Task> item in Clients)
                try
                {
                    item.Key.Dispose();
                    item.Value.Dispose();
                }
                catch
                {
                    // do nothing
                }

            Clients.Clear();
        }
    }

    private bool _isRun;
    private Task _sendTask;

    private readonly object _sync = new();
    /// <summary>
    /// _lock serializes Broadcast and Ping, so their parallel send rounds never overlap.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds messages from Broadcast until a send round takes them; it is guarded by _lockQueue.
    /// </summary>
    private readonly Queue<byte[]> _queue = new();
    private readonly object _lockQueue = new();
    /// <summary>
    /// Holds only the newest BroadcastSync message; SendSyncLast takes it and sets it to null under
    /// _syncLast.
    /// </summary>
    private byte[] _lastMessage;
    private readonly object _syncLast = new();

    /// <summary>
    ///     Broadcast message to all connections (queue)
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public bool Broadcast(byte[] message)
    {
        lock (_lockQueue)
        {
            // The message is queued even when there are no clients, so it is kept. For example,
            // two calls with no clients followed by one call with a client send all three
            // messages, in order.
            _queue.Enqueue(message);
        }


        if (!Clients.FastAny())
            return false;

        lock (_lock)
        {
            byte[][] messages;
            lock (_lockQueue)
            {
                // Draining the whole queue under _lockQueue gives each message to exactly one send
                // round; messages added while this round is sending wait for a later Broadcast.
                messages = _queue.ToArray();
                _queue.Clear();
            }

            if (messages.FastAny())
                Parallel.ForEach(Clients, webSocket =>
                {
                    // Clients are handled in parallel, but each one gets the messages in queue
                    // order; a failed send is logged and the next message is still tried.
                    foreach (byte[] t in messages)
                    {
                        var clientContainer = webSocket.Key;
                        try
                        {
                            Send(clientContainer.WebSocket, clientContainer.MessageType, t);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "{ExMessage}", e.Message);
                        }
                    }
                });

        }

        return true;
    }

    private void SendSyncLast()
    {
        while (_isRun)
        {
            // The 50 ms pause sets the pace: at most one BroadcastSync message goes out per pass,
            // which is about 20 per second.
            Thread.Sleep(50);

            try
            {
                if (!Clients.FastAny())
                    continue;

                // This unlocked check avoids taking _syncLast on idle passes; the value is read
                // again under the lock.
                if (_lastMessage == null)
                    continue;

                byte[]? currentMessage;
                lock (_syncLast)
                {
                    currentMessage = _lastMessage;
                    _lastMessage = null;
                }

                if (currentMessage == null)
                    continue;

                ConcurrentBag<WebSocketContainer> remove = new();
                Parallel.ForEach(Clients, webSocket =>
                {
                    var clientContainer = webSocket.Key;
                    try
                    {
                        if (currentMessage == null)
                            return;
                        SendSync(clientContainer.WebSocket, clientContainer.MessageType, currentMessage);
                    }
                    catch (Exception e)
                    {
                        remove.Add(clientContainer);
                        _logger.LogError(e, "{ExMessage}", e.Message);
                    }
                });

                // A connection is dropped only if its send threw and its socket is no longer Open
                // afterwards; a failed send on a socket that is still Open keeps the connection.
                lock (_sync)
                {
                    foreach (WebSocketContainer client in remove)
                    {
                        if (client.WebSocket.State != System.Net.WebSockets.WebSocketState.Open)
                            Clients.Remove(client);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{ExMessage}", e.Message);
            }
        }
    }

    /// <summary>
    ///     Broadcast message to all connections
    /// </summary>
    /// <param name="message"></param>
    /// <param name="checkBusy"></param>
    /// <returns></returns>
    public bool BroadcastSync(byte[] message, bool checkBusy = true)
    {
        // Each call replaces any message not yet sent, so of several calls within one 50 ms pass
        // only the last one reaches the clients.
        lock (_syncLast)
        {
            _lastMessage = message;
        }

        return true;
    }

    /// <summary>
    ///     Ping
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public long? Ping(byte[] message)
    {
        if (!Clients.FastAny())
            return null;

        ConcurrentBag<WebSocketContainer> remove = new();
        // Stays null when there are no clients, when the message is null or when every send
        // throws; otherwise it holds the elapsed milliseconds of whichever parallel send wrote it
        // last.
        long? timestamp = null;
        lock (_lock)
        {
            if (message != null)
                Parallel.ForEach(Clients, webSocket =>
                {
                    var clientContainer = webSocket.Key;
                    try
                    {
                        Stopwatch watch = new();
                        watch.Start();
                        SendSync(clientContainer.WebSocket, clientContainer.MessageType, message);
                        watch.Stop();
                        timestamp = watch.ElapsedMilliseconds;
                    }
                    catch (Exception e)
                    {
                        remove.Add(clientContainer);
                        _logger.LogError(e, "{ExMessage}", e.Message);
                    }
                });
        }

        lock (_sync)
        {
            foreach (WebSocketContainer client in remove)
            {
                if (client.WebSocket.State != System.Net.WebSockets.WebSocketState.Open)
                    Clients.Remove(client);
            }
        }

        return timestamp;
    }

    private static void Send(System.Net.WebSockets.WebSocket clientClient,
        System.Net.WebSockets.WebSocketMessageType messageType, byte[] message)
    {
        if (clientClient.State != System.Net.WebSockets.WebSocketState.Open || message == null)
            return;

        lock (clientClient)
        {
            ArraySegment<byte>? buffer = new ArraySegment<byte>(message, 0, message.Length);
            // The send is waited for, so the lock is held until the send completes.
            clientClient.SendAsync(buffer.Value, messageType, true, CancellationToken.None).Wait();
        }
    }

    private static void SendSync(System.Net.WebSockets.WebSocket clientClient,
        System.Net.WebSockets.WebSocketMessageType messageType, byte[] message)
    {
        if (clientClient.State != System.Net.WebSockets.WebSocketState.Open || message == null)
            return;

        lock (clientClient)
        {
            ArraySegment<byte>? buffer = new ArraySegment<byte>(message, 0, message.Length);

            // Wait(1000) returns false on timeout without throwing, so a slow send is not counted
            // as a failure; in Ping a timed-out send reports about 1000 ms.
            clientClient.SendAsync(buffer.Value, messageType, true, CancellationToken.None).Wait(1000);
        }
    }

    /// <summary>
    ///     To string
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        return $"{Obj?.Id},count: {Clients.Count}";
    }

    /// <summary>
    /// Unlike Stop, Dispose neither takes _sync nor clears Clients; SaveDispose absorbs the
    /// exceptions from disposing tasks that are still running, including a null _sendTask.
    /// </summary>
    public void Dispose()
    {
        _isRun = false;
        SaveDispose(_sendTask);
        foreach (KeyValuePair<WebSocketContainer, Task> item in Clients)
            try
            {
                SaveDispose(item.Value);
                item.Key.Dispose();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
            }
    }
}
