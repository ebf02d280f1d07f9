/*
 * Wraps an IMAP client for one user mailbox, or stands in for a failed connection by carrying only
 * a status and error text. Special folders are looked up first through the server's SPECIAL-USE or
 * XLIST support. If that gives nothing, the code lists the first personal namespace once and
 * caches it. It then matches a folder by attribute flag, then by exact uppercased name, then by
 * name prefix. The lookup methods dereference Client, so they expect an instance built with a
 * client.
 */
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

public sealed class ImapConnection : IImapConnection
{
    private readonly ILogger? _logger;
    private readonly UserEmail _email;

    /// <summary>
    /// Each list is compared against uppercased folder names, either exactly or as a prefix, so a
    /// short stem like "SNOOZ" also matches "SNOOZED".
    /// </summary>
    private static readonly string[] InboxNames = ["INBOX"];
    private static readonly string[] SentNames = ["SENT", "ОТПРАВЛЕННЫЕ"];
    private static readonly string[] ArchiveNames = ["ARCHIVE", "АРХИВ"];
    private static readonly string[] DraftsNames = ["DRAFTS", "ЧЕРНОВИКИ"];
    private static readonly string[] JunkNames = ["JUNK", "СПАМ", "НЕЖЕЛАТЕЛЬН"];
    private static readonly string[] TrashNames = ["TRASH", "УДАЛЕННЫЕ"];
    private static readonly string[] TemplatesNames = ["TEMPLATE", "ШАБЛОН"];
    private static readonly string[] SnoozeNames = ["SNOOZ", "ОТЛОЖ"];

    /// <summary>
    /// Filled on the first fallback lookup and reused by later calls; it is never refreshed.
    /// </summary>
    private IList<IMailFolder>? _folders;

    /// <summary>Upper bound for <see cref="StatusError"/>.</summary>
    private const int MaxErrorLength = 1000;

    public ImapConnection(ImapClient client, UserEmail email, ILogger<ImapConnection> logger)
    {
        _logger = logger;
        Client = client;
        _email = email;
        Status = EmailProtocolConnectionStatus.Ok;
    }

    public ImapConnection(EmailProtocolConnectionStatus status)
        : this(status, null)
    {
    }

    /// <summary>
    /// Leaves Client and the mailbox null; such an instance only reports why no connection exists.
    /// </summary>
    public ImapConnection(EmailProtocolConnectionStatus status, string? error)
    {
        Status = status;
        StatusError = error;
    }

    public ImapClient? Client { get; }
    public EmailProtocolConnectionStatus Status { get; }
    public string? StatusError { get; }

    /// <summary>
    /// Renders the context followed by the exception's type name and message into one line,
    /// cut to <see cref="MaxErrorLength"/> characters.
    /// </summary>
    internal static string? DescribeError(string context, Exception? exception)
    {
        // For example, context "Connect" with an IOException whose message is "timeout" gives
        // "Connect: IOException: timeout"; a 1500-character result is cut to its first 1000
        // characters.
        string description = exception == null ? context : $"{context}: {exception.GetType().Name}: {exception.Message}";
        return description.Length > MaxErrorLength
            ? description[..MaxErrorLength]
            : description;
    }

    public async Task<IMailFolder?> GetSpecialFolderAsync(SpecialUseFolder folder, CancellationToken ct)
    {
        IMailFolder? result = null;
        // Either capability lets the server name its special folders. Templates and Snooze have no
        // server-side mapping here, so they always reach the fallback.
        if ((Client!.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
        {
            result = folder switch
            {
                SpecialUseFolder.Sent => Client.GetFolder(SpecialFolder.Sent),
                SpecialUseFolder.Archive => Client.GetFolder(SpecialFolder.Archive),
                SpecialUseFolder.Drafts => Client.GetFolder(SpecialFolder.Drafts),
                SpecialUseFolder.Junk => Client.GetFolder(SpecialFolder.Junk),
                SpecialUseFolder.Trash => Client.GetFolder(SpecialFolder.Trash),
                SpecialUseFolder.Inbox => Client.Inbox,
                _ => null,
            };
        }

        // Also reached when the server has the capability but reports no folder of that kind.
        if (result == null)
        {
            if (_folders == null)
            {
                // Returning before the cache is set means a later call tries the listing again.
                if (Client.PersonalNamespaces.Count == 0)
                {
                    return null;
                }
                // Passing false lists all folders, not only subscribed ones.
                var folders = await Client.GetFoldersAsync(Client.PersonalNamespaces[0], false, ct).ConfigureAwait(false);
                _folders = folders;
            }
            result = folder switch
            {
                SpecialUseFolder.Sent => GetSpecialFolderInternal(_folders, FolderAttributes.Sent, SentNames),
                SpecialUseFolder.Archive => GetSpecialFolderInternal(_folders, FolderAttributes.Archive, ArchiveNames),
                SpecialUseFolder.Drafts => GetSpecialFolderInternal(_folders, FolderAttributes.Drafts, DraftsNames),
                SpecialUseFolder.Junk => GetSpecialFolderInternal(_folders, FolderAttributes.Junk, JunkNames),
                SpecialUseFolder.Trash => GetSpecialFolderInternal(_folders, FolderAttributes.Trash, TrashNames),
                SpecialUseFolder.Inbox => GetSpecialFolderInternal(_folders, FolderAttributes.None, InboxNames),
                SpecialUseFolder.Templates => GetSpecialFolderInternal(_folders, FolderAttributes.None, TemplatesNames),
                SpecialUseFolder.Snooze => GetSpecialFolderInternal(_folders, FolderAttributes.None, SnoozeNames),
                _ => null,
            };
        }

        return result;
    }

    public IMailFolder GetFolder(string path, CancellationToken ct)
    {
        return Client!.GetFolder(path, ct);
    }

    public void Dispose()
    {
        // On a failed-status instance Client is null, so this does nothing.
        Client?.Dispose();
    }

    private static IMailFolder? GetSpecialFolderInternal(IList<IMailFolder> list, FolderAttributes attributes, string[] names)
    {
        IMailFolder? result = null;
        // None skips the flag check, so Inbox, Templates and Snooze are found by name alone.
        if (attributes != FolderAttributes.None)
        {
            result = list.FirstOrDefault(x => x.Attributes.HasFlag(attributes));
        }

        // Exact matches win over prefix matches, and the first match in list order is taken. For
        // example, "Junk E-mail" uppercases to "JUNK E-MAIL", which does not equal "JUNK" but
        // starts with it.
        result ??= list.FirstOrDefault(x => names.Contains(x.Name.ToUpperInvariant()))
            ?? list.FirstOrDefault(x => names.Any(n => x.Name.ToUpperInvariant().StartsWith(n, StringComparison.Ordinal)));
        return result;
    }
}
