using System.Net.WebSockets;
using Storage.Server.ChatServer.Services;
using Storage.Server.ChatServer.Web;

namespace Storage.Server.Host;

/// <summary>
/// The WebSocket side of the 008 chat server on the web host: the first message of a connection signs it in
/// (token in the message, or the _Auth cookie), the answer goes back, and a signed-in socket is handed to the
/// client registry, whose container reads and answers the next messages until the socket closes.
/// </summary>
internal static class ChatWebSocketEndpoint
{
    /// <summary>Cookie that the sign-in sets and the chat reads.</summary>
    private const string AuthCookieName = "_Auth";

    public static async Task HandleAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var processing = context.RequestServices.GetRequiredService<IWsMessageProcessingService>();
        var registry = context.RequestServices.GetRequiredService<IWsClientRegistry>();
        var stopping = context.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        var cookie = context.Request.Cookies[AuthCookieName];

        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var bytes = await Task.Run(() => socket.ReadBytes(out _, 1024 * 4)).ConfigureAwait(false);
        if (bytes.Length == 0 || socket.State != WebSocketState.Open)
        {
            return;
        }

        var message = processing.GetMessage(bytes);
        var result = processing.Process(message, null, cookie);
        if (result.Bytes != null)
        {
            await socket.SendAsync(result.Bytes, WebSocketMessageType.Text, true, stopping).ConfigureAwait(false);
        }

        if (string.IsNullOrEmpty(result.Token) || registry.Register(socket, result.Token, processing) == null)
        {
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Not authorized", CancellationToken.None)
                .ConfigureAwait(false);
            return;
        }

        // The registry's container owns the socket from here; the request stays open while it does.
        while (socket.State == WebSocketState.Open && !stopping.IsCancellationRequested)
        {
            await Task.Delay(500, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
