/*
 * Synchronises one mailbox folder from an IMAP server against its stored copy. FetchMessages takes
 * a node that pairs a stored folder with its MailKit folder. It opens one database session for the
 * whole run, reads the stored folder's IMAP statistics, opens the remote folder read-only and
 * requests message summaries. What follows depends on the stored folder's UidNext: when it is
 * zero, the stored messages are grouped by UID; otherwise the local and remote UidNext values are
 * read.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using MailKit;

namespace Storage.Server.Services.Impl.Emails;

public class EmailFetchImapService
{
    private readonly ISessionProvider _sessionProvider;
    private readonly IImapServiceProvider _imapServiceProvider;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IEmailFolderService _emailFolderService;
    private readonly IEmailMessageRepository _emailMessageRepository;

    public EmailFetchImapService(ISessionProvider sessionProvider,
                                 IImapServiceProvider imapServiceProvider,
                                 IEmailFolderRepository emailFolderRepository,
                                 IEmailFolderService emailFolderService,
                                 IEmailMessageRepository emailMessageRepository)
    {
        _sessionProvider = sessionProvider;
        _imapServiceProvider = imapServiceProvider;
        _emailFolderRepository = emailFolderRepository;
        _emailFolderService = emailFolderService;
        _emailMessageRepository = emailMessageRepository;
    }

    private void FetchMessages(FolderTreeNode folderInfo)
    {
        using (var dbContext = _sessionProvider.Get())
        {
            var folderStat = _emailMessageRepository.GetImapStat(folderInfo.LocalFolder.Id, dbContext);

            folderInfo.ImapFolder.Open(FolderAccess.ReadOnly);
            // Summaries are requested from folderStat.MaxUid with -1 as the upper bound, which
            // MailKit reads as the end of the folder. Only the internal date and the mod-sequence
            // are asked for.
            folderInfo.ImapFolder.Fetch(folderStat.MaxUid, -1,
                MessageSummaryItems.InternalDate | MessageSummaryItems.ModSeq);

            // A zero UidNext means the stored folder has no recorded UidNext, so the stored
            // messages are sorted by UID. Example: UIDs 0, 5, 5, 7 put the first message in
            // messagesInCreation, put 5 and 7 in the map, and put the second 5 in
            // messagesWithDuplicateUids.
            if (folderInfo.LocalFolder.UidNext == 0)
            {
                var messagesData = _emailMessageRepository.GetData(new GetEmailMessageDataRequest()
                {
                    FolderId = folderInfo.LocalFolder.Id
                }, EmailMessageDataItems.Uid);

                var messagesInCreation = new List<EmailMessageData>();
                var messgesWithExistUid =
                    new Dictionary<long, EmailMessageData>();
                var messagesWithDuplicateUids = new List<EmailMessageData>();
                foreach (var m in messagesData)
                {
                    // UID 0 marks a message that has no server UID; it skips the map.
                    if (m.Uid == 0)
                    {
                        messagesInCreation.Add(m);
                        continue;
                    }

                    // TryAdd keeps the first message seen for each UID, and any later message with
                    // the same UID goes to the duplicates list.
                    if (!messgesWithExistUid.TryAdd(m.Uid, m))
                    {
                        messagesWithDuplicateUids.Add(m);
                    }
                }
            }
            else
            {
                var localUidNext = folderInfo.LocalFolder.UidNext;
                // The ! only silences the nullable warning; Value throws if the server reported no
                // UidNext.
                var remoteUidNext = folderInfo.ImapFolder.UidNext!.Value.Id;
            }
        }
    }
}
