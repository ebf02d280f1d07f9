/*
 * Accepts TCP connections on all interfaces at the configured port and turns each one into a
 * one-off reply or a registered client. Start blocks in an accept loop and hands every socket to
 * HandleClient on the thread pool. HandleClient reads the first chunk and runs it through the
 * message processing service with no container. Depending on the result's status and token, it
 * answers and leaves the socket open, rejects and closes it, or registers it and replies Ok with
 * the request id. Dispose also disposes the registry and stops the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.ChatServer.Services;
using Storage.Server.ChatServer.Services.Entities;

namespace Storage.Server.ChatServer;

public sealed class TcpChatServer : IDisposable
{
    private readonly IChatServerSettings _chatServerSettings;
    private readonly ITcpClientRegistry _clientRegistry;
    private readonly IMessageProcessingService _messageProcessingService;
    private readonly ILogger _logger;
    private readonly TcpListener _serverSocket;
    /// <summary>
    /// Serializes registry Add calls, because several HandleClient tasks run at once and the
    /// registry's dictionary has no lock.
    /// </summary>
    private readonly object _registrationLock = new object();
    private bool _isRun;

    public TcpChatServer(
        IChatServerSettings chatServerSettings,
        ITcpClientRegistry clientRegistry,
        IMessageProcessingService messageProcessingService,

        ILoggerFactory loggerFactory)
    {
        _chatServerSettings = chatServerSettings;
        _clientRegistry = clientRegistry;
        _messageProcessingService = messageProcessingService;
        _logger = loggerFactory.CreateLogger<TcpChatServer>();
        _serverSocket = new TcpListener(IPAddress.Any, _chatServerSettings.Port);
        // The flag starts as true so that the first Start enters the accept loop; a Start after
        // Stop takes the restart branch instead.
        _isRun = true;
    }

    public void Start()
    {
        // Restart after Stop only restarts the registered clients' read loops and returns; the
        // accept loop is not re-entered.
        if (!_isRun)
        {
            _isRun = true;
            _clientRegistry.Start();
            return;
        }
        var iteration = 0;
        
        _serverSocket.Start();
        _logger.LogInformation($"Start chat server {IPAddress.Any}:{_chatServerSettings.Port}");
        Console.WriteLine("Chat Server Started ....");
        iteration = 0;

        while (_isRun)
        {
            iteration++;
            try
            {
                // AcceptTcpClient blocks, so the run flag is checked again only after a connection
                // arrives or the accept throws, for example when Dispose stops the listener.
                var clientSocket = _serverSocket.AcceptTcpClient();
                // Handled without awaiting, so a slow handshake does not hold up the next accept.
                Task.Run(() => HandleClient(clientSocket));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }

    private void HandleClient(TcpClient clientSocket)
    {
        try
        {
            var networkStream = clientSocket.GetStream();
            // Math.Max keeps room for at least 3 bytes even if ReceiveBufferSize is smaller.
            var buffer = new byte[Math.Max(clientSocket.ReceiveBufferSize, 3)];
            var count = 0;
            // Reads until at least 3 bytes have arrived, and a single read may return more.
            // Example: reads of 2 and then 40 bytes give a count of 42, and the loop stops.
            while (count < 3)
            {
                var read = networkStream.Read(buffer, count, buffer.Length - count);
                if (read == 0)
                {
                    // The peer closed before sending 3 bytes, so the socket is closed without
                    // calling the service.
                    clientSocket.Close();
                    return;
                }

                count += read;
            }

            var bytes = new byte[count];
            Array.Copy(buffer, bytes, count);
            // default is passed because the socket has no container yet.
            var result = _messageProcessingService.Process(bytes, default);

            // An Ok result without a token is answered and the socket is left open but not registered.
            if (result.Status == ResponseStatus.Ok && string.IsNullOrEmpty(result.Token))
            {
                networkStream.Write(result.Bytes, 0, result.Bytes.Length);
                return;
            }

            // A result that is not Ok and carries no token gets its reply sent, then the socket is
            // closed.
            if (string.IsNullOrEmpty(result.Token))
            {
                Send(clientSocket, result.Bytes);
                clientSocket.Close();
                return;
            }

            TcpChatClientContainer? client;
            lock (_registrationLock)
            {
                // Add returns null when the token does not validate.
                client = _clientRegistry.Add(clientSocket, result.Token, _messageProcessingService);
            }

            if (client != null)
            {
                var common = new CommonChatMessage {RequestId = result.Id, Type = ChatMessageType.Ok};
                // The service's bytes are replaced with a fresh Ok envelope that carries the
                // request id from the result.
                result.Bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(common));
                Broadcast(clientSocket, result.Bytes);
                Console.WriteLine($"{result.Id} Joined chat room {client.User.Name}");
                return;
            }

            // A token was present but registration failed, so the service's bytes are sent and the
            // socket is closed.
            Send(clientSocket, result.Bytes);
            clientSocket.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    public void Stop()
    {
        // The registry's clients are stopped first; the accept loop stays blocked until another
        // connection arrives or the listener is stopped.
        _clientRegistry.Stop();
        _isRun = false;
    }
    
    public void Broadcast(TcpClient clientClient, byte[]? message)
    {
        Send(clientClient, message);
    }

    private static void Send(TcpClient clientClient, byte[]? message)
    {
        if (!clientClient.Connected || message == null)
        {
            return;
        }

        var serverStream = clientClient.GetStream();
        serverStream.Write(message, 0, message.Length);
        serverStream.Flush();
    }

    public void Dispose()
    {
        _isRun = false;
        _clientRegistry?.Dispose();
        // Stopping the listener makes a blocked AcceptTcpClient throw, which lets the loop see the
        // cleared flag and exit.
        _serverSocket?.Stop();
    }
}
