/*
 * Wraps a MailKit ImapClient for one mailbox and resolves its special folders. An instance either
 * holds a client with Success status or carries only a failure status. Special folders come from
 * the server's SPECIAL-USE or XLIST support when it is advertised. Otherwise they are matched in
 * the first personal namespace by folder attribute and then by English or Russian name. That
 * folder list is fetched once and cached for the life of the connection.
 */
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;

#nullable enable

namespace Storage.Server.Services.Impl.Emails;

public sealed class ImapConnection : IImapConnection
{
    /// <summary>
    /// Names are compared with upper-cased folder names, first exactly and then as prefixes, so
    /// entries like SNOOZ or TEMPLATE also match longer names.
    /// </summary>
    private static readonly string[] InboxNames = { "INBOX" };
    private static readonly string[] SentNames = { "SENT", "ОТПРАВЛЕННЫЕ" };
    private static readonly string[] ArchiveNames = { "ARCHIVE", "АРХИВ" };
    private static readonly string[] DraftsNames = { "DRAFTS", "ЧЕРНОВИКИ" };
    private static readonly string[] JunkNames = { "JUNK", "СПАМ", "НЕЖЕЛАТЕЛЬН" };
    private static readonly string[] TrashNames = { "TRASH", "УДАЛЕННЫЕ" };
    private static readonly string[] TemplatesNames = { "TEMPLATE", "ШАБЛОН" };
    private static readonly string[] SnoozeNames = { "SNOOZ", "ОТЛОЖ" };

    private readonly ILogger _logger;
    private readonly UserEmail _email;
    /// <summary>
    /// Filled on the first fallback lookup and reused afterwards; folders created or renamed on the
    /// server later are not seen.
    /// </summary>
    private IList<IMailFolder>? _folders;

    public ImapConnection(
            ImapClient client,
            UserEmail email,
            ILogger<ImapConnection> logger)
    {
        _logger = logger;
        Client = client;
        _email = email;
        Status = EmailProtocolConnectionStatus.Success;
    }

    /// <summary>
    /// Status-only instance: Client, logger and mailbox stay unassigned, and Dispose copes with the
    /// null Client.
    /// </summary>
    public ImapConnection(
            EmailProtocolConnectionStatus status)
    {
        Status = status;
    }

    private ImapClient Client { get; }

    public EmailProtocolConnectionStatus Status { get; }

    public string? StatusError { get; }

    public async Task<IMailFolder?> GetSpecialFolderAsync(SpecialUseFolder folder, CancellationToken ct)
    {
        IMailFolder? res = null;

        // Servers advertising SPECIAL-USE or XLIST allow requesting special folders directly.
        if ((Client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
        {
            // Templates and Snooze have no MailKit special folder and give null here, as does a
            // special folder the server does not define; both fall through to the name search
            // below.
            res = folder switch
            {
                SpecialUseFolder.Archive => Client.GetFolder(SpecialFolder.Archive),
                SpecialUseFolder.Drafts => Client.GetFolder(SpecialFolder.Drafts),
                SpecialUseFolder.Inbox => Client.Inbox,
                SpecialUseFolder.Junk => Client.GetFolder(SpecialFolder.Junk),
                SpecialUseFolder.Sent => Client.GetFolder(SpecialFolder.Sent),
                SpecialUseFolder.Trash => Client.GetFolder(SpecialFolder.Trash),
                _ => null,
            };
        }

        // Otherwise search the personal namespace by attributes and folder names.
        if (res == null)
        {
            if (_folders == null)
            {
                // Without a personal namespace there is nothing to search, so null is returned and
                // nothing is cached.
                if (Client.PersonalNamespaces.Count == 0)
                {
                    return null;
                }

                // Passing false lists all folders of the namespace, not only subscribed ones.
                var folders = await Client.GetFoldersAsync(
                        Client.PersonalNamespaces[0],
                        false,
                        ct).ConfigureAwait(false);

                _folders = folders;
            }

            // Inbox, Templates and Snooze pass 0 as attributes, so they are found by name alone.
            res = folder switch
            {
                SpecialUseFolder.Archive => GetSpecialFolderInternal(_folders, FolderAttributes.Archive, ArchiveNames),
                SpecialUseFolder.Drafts => GetSpecialFolderInternal(_folders, FolderAttributes.Drafts, DraftsNames),
                SpecialUseFolder.Inbox => GetSpecialFolderInternal(_folders, 0, InboxNames),
                SpecialUseFolder.Junk => GetSpecialFolderInternal(_folders, FolderAttributes.Junk, JunkNames),
                SpecialUseFolder.Sent => GetSpecialFolderInternal(_folders, FolderAttributes.Sent, SentNames),
                SpecialUseFolder.Templates => GetSpecialFolderInternal(_folders, 0, TemplatesNames),
                SpecialUseFolder.Trash => GetSpecialFolderInternal(_folders, FolderAttributes.Trash, TrashNames),
                SpecialUseFolder.Snooze => GetSpecialFolderInternal(_folders, 0, SnoozeNames),
                _ => null,
            };
        }

        return res;
    }

    public IMailFolder GetFolder(
            string path,
            CancellationToken ct)
    {
        return Client.GetFolder(path, ct);
    }

    public void Dispose()
    {
        Client?.Dispose();
    }

    /// <summary>
    /// Returns the first folder with the attribute, else the first whose upper-cased name equals
    /// one of the names, else the first whose upper-cased name starts with one. With TrashNames and
    /// folders "Trash-Old" then "Trash", none flagged, the exact pass picks "Trash" although
    /// "Trash-Old" comes first.
    /// </summary>
    private static IMailFolder? GetSpecialFolderInternal(
            IList<IMailFolder> list,
            FolderAttributes attributes,
            string[] names)
    {
        IMailFolder? res = null;

        // Сначала ищем по стандартному атрибуту. Не все ящики IMAP поддерживают стандартные атрибуты.
        if (attributes != 0)
        {
            // HasFlag needs every bit of attributes set; callers pass a single flag.
            res = list.FirstOrDefault(x => x.Attributes.HasFlag(attributes));
        }

        // Если же не нашли, то ищем по имени папки.
        if (res == null)
        {
            res = list.FirstOrDefault(x => names.Contains(x.Name.ToUpperInvariant()))
                ?? list.FirstOrDefault(x => names.Any(n => x.Name.ToUpperInvariant().StartsWith(n, StringComparison.Ordinal)));
        }

        return res;
    }
}
