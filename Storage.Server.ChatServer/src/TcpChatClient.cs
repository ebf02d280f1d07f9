/*
 * Console client that connects to the chat server on the loopback address at the configured port,
 * sends an Auth message and prints every reply. Start connects first, then launches GetMessage on
 * a background task, and only then writes the auth JSON. GetMessage reads the socket as a stream
 * of JSON values placed back to back, switches on each message type and logs the message. Stop
 * clears the run flag and closes the socket, which ends the reader either through the flag or
 * through a failed read.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Storage.Server.ChatServer.Services.Entities;

namespace Storage.Server.ChatServer
{
    public sealed class TcpChatClient : IDisposable
    {
        private readonly IChatServerSettings _chatServerSettings;
        private TcpClient _clientSocket;
        /// <summary>
        /// Run flag shared with the GetMessage task: Start sets it and Stop clears it.
        /// </summary>
        private bool _isRun;
        private Task _processingThread;

        public TcpChatClient(IChatServerSettings chatServerSettings)
        {
            _chatServerSettings = chatServerSettings;
            _clientSocket = new TcpClient();
        }
        
        public void Start()
        {
            _isRun = true;
            Console.WriteLine("Conected to Chat Server ...");
            // Connect blocks until the connection is made or throws, so the reader started below
            // finds a connected socket.
            _clientSocket.Connect("127.0.0.1", _chatServerSettings.Port);
            var auth = new CommonChatMessage {Type = ChatMessageType.Auth, Auth = new AuthChatMessage {ClientToken = ""}};
            // The reader is started before the auth message is written, so a reader is already
            // waiting when the server's Ok or Unauthorized reply arrives.
            _processingThread = Task.Factory.StartNew(GetMessage);
            Send(JsonConvert.SerializeObject(auth));
        }

        /// <summary>
        /// Writes the string as raw UTF-8 in one write, with no length prefix or delimiter, and
        /// then flushes.
        /// </summary>
        private void Send(string authMessage)
        {
            var serverStream = _clientSocket.GetStream();
            var bytes = Encoding.UTF8.GetBytes(authMessage);
            serverStream.Write(bytes, 0, bytes.Length);
            serverStream.Flush();
        }

        private void GetMessage()
        {
            // Spins while the socket is not connected; the loop ends when Stop clears the run
            // flag or the server closes the connection.
            JsonTextReader reader = null;
            while (_isRun)
            {
                if (_clientSocket.Connected)
                {
                    try
                    {
                        if (reader == null)
                        {
                            // The reader is created once and reused, because the StreamReader may
                            // already hold buffered bytes of the next message that a fresh reader
                            // would lose. SupportMultipleContent lets several top-level JSON
                            // values follow one another on the stream.
                            reader = new JsonTextReader(new StreamReader(_clientSocket.GetStream(), Encoding.UTF8)) {SupportMultipleContent = true};
                        }

                        // Each reply is read as one whole JSON value however its bytes arrive; the end
                        // of the stream means the server closed the connection.
                        if (!reader.Read())
                        {
                            break;
                        }

                        // Deserializes the value that Read has just positioned on, and consumes
                        // it.
                        var message = JsonSerializer.CreateDefault().Deserialize<CommonChatMessage>(reader);
                        if (message != null)
                        {
                            switch (message.Type)
                            {
                                case ChatMessageType.Ok:
                                    Console.WriteLine("Success auth");
                                    var stream = _clientSocket.GetStream();
                                    break;
                                
                                case ChatMessageType.Unauthorized:
                                    Console.WriteLine("Reject auth");
                                    break;
                                
                                // Receive, like any type not listed, is only logged below.
                                case ChatMessageType.Receive:
                                    break;
                            }

                            // Every deserialized message, including Ok and Unauthorized, is also
                            // echoed as JSON.
                            Log(message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }   
                }
            }
        }

        private void Log(CommonChatMessage message)
        {
            if (message != null)
            {
                Console.WriteLine(JsonConvert.SerializeObject(message));
            }
        }

        public void Stop()
        {
            // The flag is cleared before the close, so a read that fails because of the close ends
            // the loop instead of being retried.
            _isRun = false;
            _clientSocket?.Close();
            _processingThread = null;
            // With the socket set to null, Start cannot be called again on this instance.
            _clientSocket = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
