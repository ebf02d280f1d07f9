/*
 * Owns one registered client socket and the thread that reads it. The constructor starts the
 * thread. Each pass reads whatever has arrived, up to the receive buffer size, and trims the array
 * to the bytes read. It then hands the bytes, together with this container, to the message
 * processing service and writes the result's bytes back to the same socket. The loop ends when the
 * socket is no longer connected, a read returns zero, a SocketException with error code 10054
 * occurs, or Stop clears the flag. Each read is processed as one whole message; reads are neither
 * split nor joined.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Extensions.Logging;
using Storage.Server.ChatServer.Services;
using Storage.Server.ChatServer.Services.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;

namespace Storage.Server.ChatServer;

public sealed class TcpChatClientContainer
{
    private readonly IMessageProcessingService _messageProcessingService;
    private bool _isRun;
    private Thread? _mainTask;
    public User User { get; }
    public TcpClient Client { get; }
    public bool Connected => Client.Connected;

    public TcpChatClientContainer(TcpClient client, User user, IMessageProcessingService messageProcessingService)
    {
        _messageProcessingService = messageProcessingService;
        User = user;
        Client = client;
        // Starting in the constructor means reading begins before the registry has stored this
        // container.
        Start();
    }

    private void Process()
    {
        var iteration = 0;
        while (_isRun)
        {
            try
            {
                iteration++;
                var client = Client;
                if (!client.Connected)
                {
                    _isRun = false;
                    break;
                }

                var networkStream = client.GetStream();
                var bytes = new byte[client.ReceiveBufferSize];
                // Blocks until data arrives; a return of 0 means the peer closed the connection.
                var read = networkStream.Read(bytes, 0, client.ReceiveBufferSize);
                if (read == 0)
                {
                    _isRun = false;
                    break;
                }

                // Example: with an 8192-byte buffer and 120 bytes read, the array is cut to 120
                // bytes, so the service sees only received data.
                Array.Resize(ref bytes, read);

                // A chunk whose first byte is zero is dropped without processing.
                if (bytes.Length != 0 && bytes[0] != 0)
                {
                    var result = _messageProcessingService.Process(bytes, this);
                    // The reply goes only to this sender; Broadcast skips a null Bytes.
                    Broadcast(result.Bytes);
                }
            }
            catch (SocketException ex)
            {
                // Only error code 10054 stops the loop; other socket errors are printed and the
                // read is tried again.
                if (ex.ErrorCode == 10054)
                {
                    _isRun = false;
                }

                Console.WriteLine(ex.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }

    public void Start()
    {
        // The guard keeps a second read thread from starting while one is already running.
        if (!_isRun)
        {
            _isRun = true;
            _mainTask = new Thread(Process);
            _mainTask.Start();
        }
    }

    public void Stop()
    {
        // Stop only clears the flag. The thread exits once its blocking Read returns, which is why
        // the registry closes the socket after calling Stop.
        _isRun = false;
        _mainTask = null;
    }

    public void Broadcast(byte[]? message)
    {
        Send(Client, message);
    }

    private static void Send(TcpClient clientClient, byte[]? message)
    {
        // A disconnected socket or a null message means nothing is written.
        if (!clientClient.Connected || message == null)
        {
            return;
        }

        var serverStream = clientClient.GetStream();
        serverStream.Write(message, 0, message.Length);
        serverStream.Flush();
    }
}
