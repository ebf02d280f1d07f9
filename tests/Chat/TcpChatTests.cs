using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Storage.Server.Tests.Chat;

public class TcpChatTests : IClassFixture<ChatHostFactory>
{
    private readonly ChatHostFactory _factory;

    public TcpChatTests(ChatHostFactory factory) => _factory = factory;

    /// <summary>
    /// Two users sign in on the TCP chat server with tokens the program issued and send one message each way in one
    /// chat: each sender is answered Received, each recipient gets it as Receive from the sender's Jid; a connection
    /// with an unknown token is answered Unauthorized and closed.
    /// </summary>
    [Fact]
    public async Task TwoClientsExchangeMessagesAndAnUnknownTokenIsRefused()
    {
        _factory.CreateClient().Dispose();
        var alice = ChatHostFactory.CreateUser();
        var bob = ChatHostFactory.CreateUser();
        var chatId = Guid.NewGuid().ToString();

        using var aliceConnection = await Connect();
        using var bobConnection = await Connect();
        Assert.Equal(200, (int)Exchange(aliceConnection, new { Id = "a1", Auth = new { Token = alice.Token } })["Type"]);
        Assert.Equal(200, (int)Exchange(bobConnection, new { Id = "b1", Auth = new { Token = bob.Token } })["Type"]);

        var sent = Exchange(aliceConnection, new { Id = "a2", MessageRequest = new { To = bob.Jid, ChatId = chatId, Text = "hello Bob" } });
        Assert.Equal(10, (int)sent["Type"]);
        var received = Read(bobConnection);
        Assert.Equal(7, (int)received["Type"]);
        Assert.Equal("hello Bob", (string)received["Message"]["Text"]);
        Assert.Equal(alice.Jid, (string)received["Message"]["FromJid"]);
        Assert.Equal(chatId, (string)received["Message"]["ChatId"]);

        Assert.Equal(10, (int)Exchange(bobConnection, new { Id = "b2", MessageRequest = new { To = alice.Jid, ChatId = chatId, Text = "hello Alice" } })["Type"]);
        received = Read(aliceConnection);
        Assert.Equal("hello Alice", (string)received["Message"]["Text"]);
        Assert.Equal(bob.Jid, (string)received["Message"]["FromJid"]);

        using var stranger = await Connect();
        var refused = Exchange(stranger, new { Id = "s1", Auth = new { Token = Guid.NewGuid().ToString() } });
        Assert.Equal(401, (int)refused["Type"]);
        Assert.Equal(0, stranger.GetStream().Read(new byte[16], 0, 16));
    }

    private async Task<TcpClient> Connect()
    {
        // The chat server starts on its own thread once the host has started.
        for (var attempt = 0; ; attempt++)
        {
            var client = new TcpClient { ReceiveTimeout = 10000 };
            try
            {
                await client.ConnectAsync("127.0.0.1", _factory.ChatPort);
                return client;
            }
            catch (SocketException) when (attempt < 50)
            {
                client.Dispose();
                await Task.Delay(100);
            }
        }
    }

    private static JObject Exchange(TcpClient client, object request)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
        client.GetStream().Write(bytes, 0, bytes.Length);
        return Read(client);
    }

    /// <summary>Reads one JSON object: the server writes each reply as one JSON text with no separator.</summary>
    private static JObject Read(TcpClient client)
    {
        var buffer = new List<byte>();
        var chunk = new byte[1];
        var depth = 0;
        var inString = false;
        var escaped = false;
        do
        {
            if (client.GetStream().Read(chunk, 0, 1) == 0)
            {
                throw new IOException("Connection closed after " + Encoding.UTF8.GetString(buffer.ToArray()));
            }

            var c = (char)chunk[0];
            buffer.Add(chunk[0]);
            if (inString)
            {
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
            }
            else if (c == '"') inString = true;
            else if (c == '{') depth++;
            else if (c == '}') depth--;
        }
        while (depth > 0 || buffer.Count == 0 || buffer[0] != (byte)'{');

        return JObject.Parse(Encoding.UTF8.GetString(buffer.ToArray()));
    }
}
