/*
 * Opens and authenticates an IMAP client for a user's mailbox and wraps it in an ImapConnection.
 * Settings checks, connect and authenticate run strictly in that order. Apart from null arguments,
 * which throw, each failure is logged and reported as an ImapConnection holding only an error
 * status. A client created here is disposed on any failure. On success the open client passes to
 * the returned connection.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Helpers;

namespace Storage.Server.Services.Impl.Emails;

public sealed class ImapConnectionProvider : IImapConnectionProvider
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly ISecuritySettings _securitySettings;

    public ImapConnectionProvider(
            ILoggerFactory loggerFactory,
            ISecuritySettings securitySettings)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ImapConnectionProvider>();
        _securitySettings = securitySettings;
    }

    public async Task<IImapConnection> GetImapConnectionAsync(
            UserEmail email,
            SaslMechanism sasl,
            CancellationToken ct)
    {
        _ = email ?? throw new ArgumentNullException(nameof(email));
        _ = sasl ?? throw new ArgumentNullException(nameof(sasl));

        var emailServer = email.EmailServer;

        // A missing server record, an empty host and a zero port all give the same
        // ErrorUnsetupServer status, so only the log says which setting is absent.
        if (emailServer == null)
        {
            _logger.LogWarning("Email server does not setup for user {EmailId}", email.Id);

            return new ImapConnection(EmailProtocolConnectionStatus.ErrorUnsetupServer);
        }

        if (string.IsNullOrEmpty(emailServer.ImapServer))
        {
            _logger.LogWarning("ImapServer does not setup for user {EmailId}", email.Id);

            return new ImapConnection(EmailProtocolConnectionStatus.ErrorUnsetupServer);
        }

        if (emailServer.ImapPort == 0)
        {
            _logger.LogWarning("ImapPort does not setup for user {EmailId}", email.Id);

            return new ImapConnection(EmailProtocolConnectionStatus.ErrorUnsetupServer);
        }

        var client = new ImapClient
                     {
                             SslProtocols = SslHelpers.GetSslProtocols(),
                     };

        // With this setting on, revocation checking is turned off and the callback accepts every
        // server certificate.
        if (_securitySettings.SwitchOffCheckSslCert)
        {
            client.CheckCertificateRevocation = false;
            client.ServerCertificateValidationCallback = (s, c, h, e) => true;
        }

        // The stored connection type is cast straight to MailKit's SecureSocketOptions, so its
        // numeric values must match that enum's members.
        var secureSocketOptions = (SecureSocketOptions)emailServer.ImapConnectionType;

        try
        {
            await client.ConnectAsync(
                    emailServer.ImapServer,
                    emailServer.ImapPort,
                    secureSocketOptions,
                    ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // The client is disposed here because the returned error connection does not take it.
            client.Dispose();

            _logger.LogError(e, "Unable to connect to IMAP server");

            return new ImapConnection(EmailProtocolConnectionStatus.ErrorConnect);
        }

        try
        {
            // Authentication is only attempted after a successful connect, using the credentials
            // carried by the given SASL mechanism.
            await client.AuthenticateAsync(
                    sasl,
                    ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            client.Dispose();

            _logger.LogError(e, "Unable to authenticate to IMAP server");

            return new ImapConnection(EmailProtocolConnectionStatus.ErrorAuthenticate);
        }

        // The connected, authenticated client goes to the new connection together with the
        // mailbox, and the connection logs under its own category.
        return new ImapConnection(client, email, _loggerFactory.CreateLogger<ImapConnection>());
    }
}
