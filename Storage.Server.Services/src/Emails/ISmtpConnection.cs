/*
 * An SMTP connection that reports its status and error text and sends MimeKit messages. It is
 * IDisposable.
 */
using MimeKit;
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Services.Emails;

/// <summary>
/// SMTP-подключение для отправки писем.
/// </summary>
public interface ISmtpConnection : IDisposable
{
    EmailProtocolConnectionStatus Status { get; }

    string StatusError { get; }

    Task SendAsync(MimeMessage message, CancellationToken ct);
}
