using MailKit.Net.Imap;
using MailKit.Security;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Создание IMAP-подключений, инкапсулирующих ImapClient и доступ к системным папкам.
/// </summary>
public interface IImapConnectionProvider
{
    /// <summary>
    /// The returned connection owns its ImapClient; dispose it when done.
    /// </summary>
    Task<IImapConnection> GetImapConnectionAsync(UserEmail email, SaslMechanism sasl, CancellationToken ct);
}
