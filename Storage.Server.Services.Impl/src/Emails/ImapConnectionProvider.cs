/*
 * Opens authenticated IMAP connections for a mailbox and reports settings, timeout, connect and
 * authorization problems as ImapConnection status values rather than exceptions; only cancellation
 * of the caller's token is thrown. GetImapConnectionAsync validates the mailbox server settings
 * and refuses auth-blocked mailboxes. It then takes a slot on a static per host:port semaphore
 * shared by all provider instances before ConnectAndAuthenticateAsync runs. That method retries
 * transient connect errors with a growing delay, authenticates once, and reports authentication
 * outcomes to the optional failure tracker. The slot is released when the handshake returns, so it
 * limits concurrent connection setup, not the life of the returned connection.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Helpers;

namespace Storage.Server.Services.Impl.Emails;

public sealed class ImapConnectionProvider : IImapConnectionProvider
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger? _logger;
    private readonly ISecuritySettings _securitySettings;
    private readonly TimeSpan _connectTimeout;
    /// <summary>
    /// Null when no repository is given. Every use is null-checked, so without it the
    /// ImapAuthBlocked flag is ignored and no failures are recorded.
    /// </summary>
    private readonly ImapAuthFailureTracker? _authFailureTracker;
    /// <summary>
    /// Used as both initial and maximum count of a new server gate. Because the gates are static,
    /// whichever instance first creates a gate fixes its size.
    /// </summary>
    private readonly int _maxConcurrentPerServer;

    /// <summary>Connect attempts made on transient errors before giving up.</summary>
    private const int ConnectAttempts = 3;
    /// <summary>
    /// Base retry delay: attempt n waits n times this, so 500 ms after the first failure and 1000
    /// ms after the second.
    /// </summary>
    private const int ConnectRetryDelayMs = 500;

    /// <summary>
    /// Per-"host:port" limiter on concurrent IMAP connections, shared by every mailbox on that server.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ServerGates = new();

    /// <summary>
    /// One shared request instance is passed to the tracker for every IMAP authentication outcome.
    /// </summary>
    private static readonly OpenImapRequest TrackedRequest = new OpenImapRequest();

    /// <param name="authFailureRepository">Repository for the per-mailbox auth-failure blocker. Optional: when absent,
    /// authorization failures are not tracked.</param>
    public ImapConnectionProvider(ILoggerFactory loggerFactory, ISecuritySettings securitySettings,
        IConfiguration? configuration = null, IUserEmailAuthFailureRepository? authFailureRepository = null)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ImapConnectionProvider>();
        _securitySettings = securitySettings;
        _connectTimeout = EmailConnectionTimeouts.GetImapConnectTimeout(configuration);
        _maxConcurrentPerServer = EmailConnectionTimeouts.GetImapMaxConcurrentPerServer(configuration);
        if (authFailureRepository != null)
        {
            _authFailureTracker = new ImapAuthFailureTracker(authFailureRepository, _logger);
        }
    }

    public async Task<IImapConnection> GetImapConnectionAsync(UserEmail email, SaslMechanism sasl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(email);
        ArgumentNullException.ThrowIfNull(sasl);

        EmailServer? server = email.EmailServer;
        if (server == null)
        {
            _logger?.LogWarning("Email server does not setup for user {EmailId}", email.Id);
            return new ImapConnection(EmailProtocolConnectionStatus.SettingsError, "Email server is not set up for the mailbox");
        }
        if (string.IsNullOrEmpty(server.ImapServer))
        {
            _logger?.LogWarning("ImapServer does not setup for user {EmailId}", email.Id);
            return new ImapConnection(EmailProtocolConnectionStatus.SettingsError, "IMAP server address is not set");
        }
        // A port of 0 is treated as unset.
        if (server.ImapPort == 0)
        {
            _logger?.LogWarning("ImapPort does not setup for user {EmailId}", email.Id);
            return new ImapConnection(EmailProtocolConnectionStatus.SettingsError, "IMAP port is not set");
        }

        // A mailbox blocked after repeated authorization failures is not connected to.
        if (_authFailureTracker != null && email.ImapAuthBlocked)
        {
            return new ImapConnection(EmailProtocolConnectionStatus.AuthorizationError,
                "IMAP authorization is disabled for the mailbox after repeated failures: " + email.ImapAuthError);
        }

        // The host is lower-cased so that "Host" and "host" on port 993 share the key host:993 and
        // one limit.
        SemaphoreSlim gate = ServerGates.GetOrAdd($"{server.ImapServer.ToLowerInvariant()}:{server.ImapPort}",
            _ => new SemaphoreSlim(_maxConcurrentPerServer, _maxConcurrentPerServer));
        // The try starts after the wait, so cancellation while waiting propagates without calling
        // Release for a slot never taken.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ConnectAndAuthenticateAsync(email, sasl, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private ImapClient CreateClient()
    {
        var client = new ImapClient
        {
            SslProtocols = SslHelpers.GetSslProtocols()
        };
        if (_securitySettings.SwitchOffCheckSslCert)
        {
            client.CheckCertificateRevocation = false;
            // With certificate checks switched off, revocation checking is disabled and every
            // server certificate is accepted.
            client.ServerCertificateValidationCallback = (s, c, h, e) => true;
        }

        return client;
    }

    /// <summary>Connect errors worth another attempt: the server dropped us or is momentarily unreachable.</summary>
    private static bool IsTransientConnectError(Exception e)
    {
        // Any other exception, such as an authentication or TLS handshake failure, falls through
        // to the non-retried catch blocks.
        return e is MailKit.Net.Imap.ImapProtocolException or System.IO.IOException or System.Net.Sockets.SocketException;
    }

    private async Task<IImapConnection> ConnectAndAuthenticateAsync(UserEmail email, SaslMechanism sasl, CancellationToken ct)
    {
        EmailServer server = email.EmailServer!;
        // The stored connection type is cast directly, so its numeric values must match MailKit's
        // SecureSocketOptions.
        SecureSocketOptions imapOption = (SecureSocketOptions)server.ImapConnectionType;
        // One timeout bounds all connect attempts and the authentication together.
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_connectTimeout);
        // Only transient connect errors are retried; authentication runs once.
        ImapClient? imapClient;
        // With ConnectAttempts at 3, transient errors on attempts 1 and 2 are retried, and an
        // error on attempt 3 reaches the final catch. A new client is created each time because a
        // failed one is disposed.
        for (int attempt = 1; ; attempt++)
        {
            imapClient = CreateClient();
            try
            {
                await imapClient.ConnectAsync(server.ImapServer!, server.ImapPort, imapOption, timeout.Token).ConfigureAwait(false);
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                imapClient.Dispose();
                throw;
            }
            catch (OperationCanceledException)
            {
                imapClient.Dispose();
                _logger?.LogWarning("IMAP connect to {Server}:{Port} for mailbox {EmailId} timed out after {Timeout}",
                    server.ImapServer, server.ImapPort, email.Id, _connectTimeout);
                return new ImapConnection(EmailProtocolConnectionStatus.Error,
                    $"IMAP connect to {server.ImapServer}:{server.ImapPort} timed out after {_connectTimeout}");
            }
            catch (Exception e) when (attempt < ConnectAttempts && IsTransientConnectError(e))
            {
                imapClient.Dispose();
                _logger?.LogWarning(e, "IMAP server {Server}:{Port} dropped the connection for mailbox {EmailId}, attempt {Attempt} of {Attempts}",
                    server.ImapServer, server.ImapPort, email.Id, attempt, ConnectAttempts);
                // The delay observes ct, not the timeout token. If the timeout fires during the
                // wait, the next ConnectAsync fails at once and returns the timeout status. Caller
                // cancellation here throws out of the method; the client is already disposed.
                await Task.Delay(TimeSpan.FromMilliseconds(ConnectRetryDelayMs * attempt), ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                imapClient.Dispose();
                _logger?.LogError(e, "Unable to connect to IMAP server {Server}:{Port} for mailbox {EmailId}", server.ImapServer, server.ImapPort, email.Id);
                return new ImapConnection(EmailProtocolConnectionStatus.Error,
                    ImapConnection.DescribeError($"IMAP connect to {server.ImapServer}:{server.ImapPort} failed", e));
            }
        }

        // Reached only after a successful connect, so imapClient is connected here. Authentication
        // gets whatever remains of the shared timeout.
        try
        {
            await imapClient.AuthenticateAsync(sasl, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            imapClient.Dispose();
            throw;
        }
        catch (OperationCanceledException)
        {
            imapClient.Dispose();
            _logger?.LogWarning("IMAP authentication on {Server}:{Port} for mailbox {EmailId} timed out after {Timeout}",
                server.ImapServer, server.ImapPort, email.Id, _connectTimeout);
            return new ImapConnection(EmailProtocolConnectionStatus.Error,
                $"IMAP authentication on {server.ImapServer}:{server.ImapPort} timed out after {_connectTimeout}");
        }
        catch (Exception e)
        {
            imapClient.Dispose();
            // Only non-timeout authentication failures reach the tracker, so timeouts never count
            // toward blocking the mailbox.
            _authFailureTracker?.OnFailure(email, TrackedRequest, e);
            _logger?.LogError(e, "Unable to authenticate to IMAP server {Server}:{Port} for mailbox {EmailId}", server.ImapServer, server.ImapPort, email.Id);
            return new ImapConnection(EmailProtocolConnectionStatus.AuthorizationError,
                ImapConnection.DescribeError($"IMAP authentication on {server.ImapServer}:{server.ImapPort} failed", e));
        }

        _authFailureTracker?.OnSuccess(email, TrackedRequest);

        // Ownership of the connected client passes to the returned connection; it is not disposed
        // here.
        return new ImapConnection(imapClient, email, _loggerFactory.CreateLogger<ImapConnection>());
    }
}
