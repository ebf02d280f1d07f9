using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Helpers;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Opens SMTP connections for mailboxes: checks the server settings, connects within the SMTP
/// connect timeout and authenticates with the given SASL mechanism.
/// </summary>
public sealed class SmtpConnectionProvider : ISmtpConnectionProvider
{
    private readonly ILogger<SmtpConnectionProvider> _logger;
    private readonly ISecuritySettings _securitySettings;
    private readonly TimeSpan _connectTimeout;

    public SmtpConnectionProvider(ILogger<SmtpConnectionProvider> logger, ISecuritySettings securitySettings,
        IConfiguration? configuration = null)
    {
        _logger = logger;
        _securitySettings = securitySettings;
        _connectTimeout = EmailConnectionTimeouts.GetSmtpConnectTimeout(configuration);
    }

    public async Task<ISmtpConnection> GetSmtpConnectionAsync(UserEmail email, SaslMechanism sasl, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(email);

        EmailServer? server = email.EmailServer;
        if (server == null)
        {
            return new SmtpConnection(EmailProtocolConnectionStatus.SettingsError, "Email server is not set up for the mailbox");
        }
        if (string.IsNullOrEmpty(server.SmtpServer))
        {
            return new SmtpConnection(EmailProtocolConnectionStatus.SettingsError, "SMTP server address is not set");
        }
        if (server.SmtpPort == 0)
        {
            return new SmtpConnection(EmailProtocolConnectionStatus.SettingsError, "SMTP port is not set");
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(_connectTimeout);

        var client = new SmtpClient
        {
            SslProtocols = SslHelpers.GetSslProtocols()
        };
        if (_securitySettings.SwitchOffCheckSslCert)
        {
            client.CheckCertificateRevocation = false;
            client.ServerCertificateValidationCallback = (s, c, h, e) => true;
        }

        try
        {
            await client.ConnectAsync(server.SmtpServer, server.SmtpPort, (SecureSocketOptions)server.SmtpConnectionType, timeout.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            client.Dispose();
            throw;
        }
        catch (Exception e)
        {
            client.Dispose();
            _logger.LogError(e, "Unable to connect to SMTP server {Server}:{Port} for mailbox {EmailId}", server.SmtpServer, server.SmtpPort, email.Id);
            return new SmtpConnection(EmailProtocolConnectionStatus.Error,
                ImapConnection.DescribeError($"SMTP connect to {server.SmtpServer}:{server.SmtpPort} failed", e));
        }

        // A server that offers no authentication is used as it is (local relays).
        if (sasl != null && client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
        {
            try
            {
                await client.AuthenticateAsync(sasl, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                client.Dispose();
                throw;
            }
            catch (Exception e)
            {
                client.Dispose();
                _logger.LogError(e, "Unable to authenticate to SMTP server {Server}:{Port} for mailbox {EmailId}", server.SmtpServer, server.SmtpPort, email.Id);
                return new SmtpConnection(EmailProtocolConnectionStatus.AuthorizationError,
                    ImapConnection.DescribeError($"SMTP authentication on {server.SmtpServer}:{server.SmtpPort} failed", e));
            }
        }

        return new SmtpConnection(client);
    }
}
