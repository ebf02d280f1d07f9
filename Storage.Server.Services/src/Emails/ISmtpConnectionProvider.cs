/*
 * Opens an SMTP connection for a stored mailbox using a chosen SASL mechanism.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Создание SMTP-подключений, инкапсулирующих SmtpClient.
/// </summary>
public interface ISmtpConnectionProvider
{
    /// <summary>
    /// Asynchronous and cancellable through the token. The returned connection is IDisposable.
    /// </summary>
    Task<ISmtpConnection> GetSmtpConnectionAsync(UserEmail email, SaslMechanism sasl, CancellationToken token);
}
