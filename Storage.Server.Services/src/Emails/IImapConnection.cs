using MailKit;
using MailKit.Net.Imap;
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Services.Emails;

/// <summary>
/// IMAP-подключение с доступом к клиенту и системным папкам.
/// </summary>
public interface IImapConnection : IDisposable
{
    /// <summary>
    /// Check Status before using Client; StatusError holds the failure text.
    /// </summary>
    EmailProtocolConnectionStatus Status { get; }

    string StatusError { get; }

    ImapClient Client { get; }

    /// <summary>
    /// Async because the folder may have to be looked up on the server.
    /// </summary>
    Task<IMailFolder> GetSpecialFolderAsync(SpecialUseFolder folder, CancellationToken ct);

    IMailFolder GetFolder(string path, CancellationToken ct);
}
