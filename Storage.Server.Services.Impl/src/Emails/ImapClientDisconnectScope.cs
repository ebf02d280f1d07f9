/*
 * Wraps an ImapClient so that disposing the scope disconnects it, and offers the same step as a
 * static helper. Dispose calls SafeDisconnect, which skips a null or already disconnected client
 * and logs any Disconnect exception instead of rethrowing, so cleanup in a using block never
 * throws.
 */
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Owns an <see cref="ImapClient"/> for the duration of an operation and guarantees it is disconnected
/// afterward, whether the operation succeeded, failed or was cancelled.
/// </summary>
public sealed class ImapClientDisconnectScope : IDisposable
{
    private readonly ImapClient _client;
    private readonly ILogger? _logger;

    public ImapClientDisconnectScope(ImapClient client, ILogger? logger)
    {
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Logs a Disconnect failure instead of swallowing it.
    /// </summary>
    public static void SafeDisconnect(ImapClient? client, ILogger? logger)
    {
        if (client == null || !client.IsConnected)
        {
            return;
        }
        try
        {
            // Passing true asks MailKit to send LOGOUT before closing the socket.
            client.Disconnect(true);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "IMAP disconnect failed: {Message}", ex.Message);
        }
    }

    public void Dispose()
    {
        SafeDisconnect(_client, _logger);
    }
}
