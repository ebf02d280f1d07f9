/*
 * Runs the chat host's /ws protocol end to end: users and a document are written straight to
 * PostgreSQL, then several WebSocket clients exchange JSON with the server. Connect opens a socket
 * on the factory's test server. Exchange sends one request and returns the next message on that
 * socket, and Read joins one possibly fragmented text message. Because Exchange returns whatever
 * arrives next, each broadcast a socket should get is read with Read before that socket's next
 * Exchange.
 */
using System.Net.WebSockets;
using System.Text;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Chat;

public class WebSocketChatTests : IClassFixture<ChatHostFactory>
{
    /// <summary>
    /// xUnit builds one ChatHostFactory for the whole class and passes it to the constructor of
    /// each test instance.
    /// </summary>
    private readonly ChatHostFactory _factory;

    public WebSocketChatTests(ChatHostFactory factory) => _factory = factory;

    /// <summary>
    /// On /ws two users sign in with tokens the program issued and open one document (the WebSocket side's room): the
    /// owner and a user holding only Read on it. Each one's notification reaches the other as DocumentNotification
    /// from the sender; a signed-in user with no right on the document is answered NotAccept; a connection with an
    /// unknown token is answered with the Auth error and closed.
    /// </summary>
    [Fact]
    public async Task TwoClientsExchangeNotificationsOnOneDocumentAndAnUnknownTokenIsRefused()
    {
        // The client is disposed at once; only creating it matters, and that happens before the
        // users are made and Server is used.
        _factory.CreateClient().Dispose();
        var alice = ChatHostFactory.CreateUser();
        var bob = ChatHostFactory.CreateUser();
        var carol = ChatHostFactory.CreateUser();
        // alice owns the document and bob gets only Read on it; carol gets no right, which the
        // refusal further down needs.
        var documentId = CreateDocument(alice.Id, bob.Id);

        using var aliceSocket = await Connect();
        using var bobSocket = await Connect();
        // An answer that carries the request's Type 1 and a null Error means the token was
        // accepted.
        var signedIn = await Exchange(aliceSocket, new { RequestId = "a1", Type = 1, Auth = new { ClientToken = alice.Token } });
        Assert.Equal(1, (int)signedIn["Type"]);
        Assert.Equal(JTokenType.Null, signedIn["Error"].Type);
        Assert.Equal(1, (int)(await Exchange(bobSocket, new { RequestId = "b1", Type = 1, Auth = new { ClientToken = bob.Token } }))["Type"]);

        var opened = await Exchange(aliceSocket, new { RequestId = "a2", Type = 12, DocumentMessage = new { DocumentId = documentId } });
        Assert.Equal(12, (int)opened["Type"]);
        // bob opens second, so his answer lists both users with alice first. alice's socket also
        // receives a broadcast of his opening, which is read next.
        opened = await Exchange(bobSocket, new { RequestId = "b2", Type = 12, DocumentMessage = new { DocumentId = documentId } });
        Assert.Equal(new[] { alice.Id, bob.Id }, opened["DocumentMessage"]["Users"].Select(x => (long)x["Id"]).ToArray());
        var joined = await Read(aliceSocket);
        Assert.Equal(12, (int)joined["Type"]);
        Assert.Equal(bob.Id, (long)joined["DocumentMessage"]["FromUser"]["Id"]);

        var sent = await Exchange(aliceSocket, new { RequestId = "a3", Type = 15, DocumentMessage = new { DocumentId = documentId, Action = new { Text = "hello Bob" } } });
        Assert.Equal(15, (int)sent["Type"]);
        // alice's Exchange already took her own reply, so bob's next message is the broadcast of
        // her text.
        var received = await Read(bobSocket);
        Assert.Equal(15, (int)received["Type"]);
        Assert.Equal("hello Bob", (string)received["DocumentMessage"]["Action"]["Text"]);
        Assert.Equal(alice.Id, (long)received["DocumentMessage"]["FromUser"]["Id"]);

        Assert.Equal(15, (int)(await Exchange(bobSocket, new { RequestId = "b3", Type = 15, DocumentMessage = new { DocumentId = documentId, Action = new { Text = "hello Alice" } } }))["Type"]);
        received = await Read(aliceSocket);
        Assert.Equal("hello Alice", (string)received["DocumentMessage"]["Action"]["Text"]);
        Assert.Equal(bob.Id, (long)received["DocumentMessage"]["FromUser"]["Id"]);

        using var carolSocket = await Connect();
        Assert.Equal(1, (int)(await Exchange(carolSocket, new { RequestId = "c1", Type = 1, Auth = new { ClientToken = carol.Token } }))["Type"]);
        // carol is signed in but has no right on the document, so her send is answered with Type
        // 406 and an Error object.
        var denied = await Exchange(carolSocket, new { RequestId = "c2", Type = 15, DocumentMessage = new { DocumentId = documentId, Action = new { Text = "hello all" } } });
        Assert.Equal(406, (int)denied["Type"]);
        Assert.Equal("Access denied", (string)denied["Error"]["Error"]);

        using var strangerSocket = await Connect();
        var refused = await Exchange(strangerSocket, new { RequestId = "s1", Type = 1, Auth = new { ClientToken = Guid.NewGuid().ToString() } });
        Assert.Equal("Wrong format Auth field can not be null", (string)refused["Error"]["Error"]);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Read throws on a Close frame, so the socket is read directly to inspect the close status
        // the server sends after the error.
        var closing = await strangerSocket.ReceiveAsync(new byte[64], timeout.Token);
        Assert.Equal(WebSocketMessageType.Close, closing.MessageType);
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, closing.CloseStatus);

        // The server has already closed the stranger's socket. CloseOutputAsync sends the close
        // frame without waiting for the server's reply.
        foreach (var socket in new[] { aliceSocket, bobSocket, carolSocket })
        {
            using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, closeTimeout.Token);
        }
    }

    /// <summary>A directory and a document in it owned by the owner, and a Read right on the document for the reader.</summary>
    private static long CreateDocument(long ownerId, long readerId)
    {
        // Reading Database.Provider runs Database's static constructor, which ensures that
        // customer 1, used as CustomerId below, exists.
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var directoryId = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""DocumentDirectories"" (""Name"", ""CustomerId"", ""OwnerId"", ""AuthorId"", ""Type"")
              VALUES ('ws-chat', 1, :ownerId, :ownerId, 0) RETURNING ""Id""",
            new { ownerId });
        var documentId = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""Documents"" (""DirectoryId"", ""Name"", ""OwnerId"", ""Status"", ""Type"", ""HasRights"")
              VALUES (:directoryId, 'ws-chat.docx', :ownerId, 0, 0, true) RETURNING ""Id""",
            new { directoryId, ownerId });
        connection.Execute(
            @"INSERT INTO public.""UserAccessRights"" (""UserId"", ""EntityId"", ""EntityType"", ""Type"", ""OwnerId"")
              VALUES (:readerId, :documentId, :entityType, :type, :ownerId)",
            new { readerId, documentId, entityType = (int)EntityTypes.Document, type = (int)AccessType.Read, ownerId });
        return documentId;
    }

    private async Task<WebSocket> Connect()
    {
        var client = _factory.Server.CreateWebSocketClient();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Replaces the base address's scheme with ws and its path with /ws; the 10 s limit covers
        // only the handshake.
        return await client.ConnectAsync(new UriBuilder(_factory.Server.BaseAddress) { Scheme = "ws", Path = "ws" }.Uri, timeout.Token);
    }

    private static async Task<JObject> Exchange(WebSocket socket, object request)
    {
        // Newtonsoft keeps property names as written, so the server gets keys such as RequestId
        // and DocumentMessage.
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        return await Read(socket);
    }

    /// <summary>Reads one text message: the server sends each answer or broadcast as one JSON object.</summary>
    private static async Task<JObject> Read(WebSocket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, timeout.Token);
            // A close from the server surfaces as an IOException with its status and reason,
            // rather than as an empty message to parse.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new IOException("Socket closed: " + result.CloseStatus + " " + result.CloseStatusDescription);
            }
            // Appending until EndOfMessage lets messages larger than the 8192-byte buffer arrive
            // whole.
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        // Decoding only after all fragments are joined keeps a UTF-8 character split between
        // fragments intact; anything but a JSON object makes JObject.Parse throw.
        return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
    }
}
