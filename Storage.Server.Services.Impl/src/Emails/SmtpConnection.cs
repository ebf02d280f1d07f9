using MailKit.Net.Smtp;
using MimeKit;
using Storage.Server.Contracts.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// An SMTP connection: a connected and authenticated SmtpClient, or a status saying why there is none.
/// </summary>
public sealed class SmtpConnection : ISmtpConnection
{
    private readonly SmtpClient? _client;

    public SmtpConnection(SmtpClient client)
    {
        _client = client;
        Status = EmailProtocolConnectionStatus.Ok;
    }

    public SmtpConnection(EmailProtocolConnectionStatus status, string? error)
    {
        Status = status;
        StatusError = error;
    }

    public EmailProtocolConnectionStatus Status { get; }

    public string? StatusError { get; }

    public async Task SendAsync(MimeMessage message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (_client == null)
        {
            throw new InvalidOperationException($"SMTP connection is not available: {Status} {StatusError}");
        }

        await _client.SendAsync(message, ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_client == null)
        {
            return;
        }

        try
        {
            if (_client.IsConnected)
            {
                _client.Disconnect(true);
            }
        }
        catch (Exception)
        {
            // The server may have dropped the connection already.
        }

        _client.Dispose();
    }
}
