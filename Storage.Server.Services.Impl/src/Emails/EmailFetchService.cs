using System.Globalization;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Internal;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Files;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailFetchService : IEmailFetchService, IDisposable
{
    private readonly IEmailFolderService _emailFolderService;
    private readonly IEmailService _emailService;
    private readonly ILogger _logger;
    private readonly ISystemClock _clock;
    private readonly IImapServiceProvider _imapServiceProvider;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly IEmailMessageRevokeRepository _emailMessageRevokeRepository;
    private readonly IEventInvitationService _eventInvitationService;
    private readonly IFileService _fileService;
    private readonly IEmailMessageService _emailMessageService;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IUserRepository _userRepository;
    private readonly EmailFolderLockContainer _container;
    private readonly ISessionProvider _sessionProvider;
    private readonly IEmailMessageAutoActionsRepository _emailMessageAutoActionsRepository;
    private readonly IXssProtectionService _xssProtectionService;
    private readonly IEmailFolderSyncStateRepository _folderSyncStateRepository;
    private const int FetchImapTimeoutMs = 30000;
    private readonly MemoryCache _folderLocks = new(new MemoryCacheOptions());
    private readonly int _folderLockTimeout = 600;
    private readonly int _folderQuietTime = 30;
    private readonly int _revokeRequestTtlDays = 1;

    private static readonly TimeSpan FolderFlagsResyncInterval = TimeSpan.FromMinutes(15);

    public EmailFetchService(
        IEmailFolderService emailFolderService,
        IEmailService emailService,
        IEventInvitationService eventInvitationService,
        IFileService fileService,
        IEmailMessageService emailMessageService,
        ILogger<EmailFetchService> logger,
        IEmailMessageRepository emailMessageRepository,
        IEmailMessageRevokeRepository emailMessageRevokeRepository,
        ISingleRmqBus singleRmqBus,
        IUserEmailRepository userEmailRepository,
        IEmailFolderRepository emailFolderRepository,
        IUserRepository userRepository,
        ISystemClock clock,
        IImapServiceProvider imapServiceProvider,
        ISessionProvider sessionProvider,
        IEmailMessageAutoActionsRepository emailMessageAutoActionsRepository,
        IXssProtectionService xssProtectionService,
        IEmailFolderSyncStateRepository folderSyncStateRepository)
    {
        _emailFolderService = emailFolderService;
        _emailMessageRepository = emailMessageRepository;
        _emailMessageRevokeRepository = emailMessageRevokeRepository;
        _emailService = emailService;
        _eventInvitationService = eventInvitationService;
        _userEmailRepository = userEmailRepository;
        _emailFolderRepository = emailFolderRepository;
        _fileService = fileService;
        _emailMessageService = emailMessageService;
        _singleRmqBus = singleRmqBus;
        _logger = logger;
        _clock = clock;
        _imapServiceProvider = imapServiceProvider;
        _sessionProvider = sessionProvider;
        _userRepository = userRepository;
        _container = new EmailFolderLockContainer();
        _emailMessageAutoActionsRepository = emailMessageAutoActionsRepository;
        _xssProtectionService = xssProtectionService;
        _folderSyncStateRepository = folderSyncStateRepository;
    }

    public void RefreshMessagesInFolder(GetEmailMessageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.FolderIds == null
            || request.FolderIds.Count == 0)
        {
            _logger.LogWarning("Folder already can not be null or empty userId:{UserId}", request.User?.Id);
            return;
        }

        FetchFolder(request.FolderIds!, request.User, request.IsApi);
    }

    public void RefreshRevokeMessagesInFolder(GetEmailMessageRequest request)
    {
        if (request == null)
        {
            return;
        }

        ExpireRevokeRequests();

        List<long>? folderIds = null;
        if (request.FolderIds != null && request.FolderIds.Count > 0)
        {
            folderIds = request.FolderIds;
        }
        else if (request.FolderId.HasValue)
        {
            folderIds = [request.FolderId.Value];
        }

        if (folderIds == null || folderIds.Count == 0)
        {
            _logger.LogWarning("Folder already can not be null or empty userId:{UserId}", request.User?.Id);
            return;
        }

        List<RevokeMailboxRefreshInfo> refreshInfo = ResolveRevokeMailboxes(folderIds, request.User);
        foreach (RevokeMailboxRefreshInfo revokeInfo in refreshInfo)
        {
            RefreshRevokeMailbox(revokeInfo.User, revokeInfo.UserEmail, revokeInfo.Folders);
        }
    }

    private void FetchFolder(IReadOnlyCollection<long> folderIds, User? user, bool isApi)
    {
        ArgumentNullException.ThrowIfNull(user);
        User requester = user;

        ImapClient? imapClient = null;
        try
        {
            foreach (long folderId in folderIds)
            {
                // When a folder cannot be locked, the whole request stops and the remaining
                // folders are not processed.
                if (!TryLockFolder(folderId))
                {
                    return;
                }

                try
                {
                    EmailFolder? folder = _emailFolderService.CheckRights(folderId, requester);
                    if (folder == null)
                    {
                        _logger.LogWarning("Folder not found {FolderId}", folderId);
                        continue;
                    }

                    // For a folder owned by someone else, processing continues as its owner, so
                    // later lookups use the owner's settings.
                    if (folder.OwnerId != user.Id)
                    {
                        user = _userRepository.Get(folder.OwnerId);
                        ArgumentNullException.ThrowIfNull(user);
                    }

                    // API requests handle only Inbox folders and stop at the first folder of any
                    // other type.
                    if (isApi && folder.Type != EmailFolderType.Inbox)
                    {
                        return;
                    }

                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Start refresh messages for folder: {FolderId};{FolderName}", folder.Id, folder.Name);
                    }

                    UserEmail? email = _emailFolderService.GetUserEmail(user, folder);

                    if (email == null)
                    {
                        // A folder without mailbox settings is deleted, then the error is logged
                        // and rethrown, which stops the request.
                        _emailFolderService.Delete(folder);
                        throw new InvalidOperationException($"Email settings not found for folderId:{folderId}, User:{user.Id};{user.Email}");
                    }
                }
#pragma warning disable S2139
                catch (Exception error)
                {
                    _logger.LogError(error, "{FolderId}; {EMessage}", folderId, error.Message);
                    throw;
                }
#pragma warning restore S2139
                finally
                {
                    UnlockFolder(folderId);
                }
            }
        }
        finally
        {
            ImapClientDisconnectScope.SafeDisconnect(imapClient, _logger);
            imapClient?.Dispose();
        }
    }

    /// <summary>
    /// Folders are grouped by mailbox. Once a mailbox has been found through any requested folder,
    /// every folder in it is scanned for recalled messages, except the excluded folder types.
    /// </summary>
    private List<RevokeMailboxRefreshInfo> ResolveRevokeMailboxes(
        List<long> requestedFolderIds,
        User? user)
    {
        Dictionary<long, RevokeMailboxRefreshInfo> refreshInfoByMailbox = new();

        foreach (long folderId in requestedFolderIds)
        {
            EmailFolder? folder = _emailFolderService.CheckRights(folderId, user);
            if (folder == null)
            {
                _logger.LogWarning("Folder not found {FolderId}", folderId);
                continue;
            }

            User? folderUser = user;
            if (folder.OwnerId != folderUser!.Id)
            {
                folderUser = _userRepository.Get(folder.OwnerId);
                if (folderUser == null)
                {
                    _logger.LogWarning(
                        "Folder owner not found {FolderOwnerId} for folderId:{FolderId}",
                        folder.OwnerId,
                        folderId);
                    continue;
                }
            }

            UserEmail? userEmail = _emailFolderService.GetUserEmail(folderUser, folder);
            if (userEmail == null)
            {
                // A folder whose mailbox settings are missing is deleted before throwing, which
                // stops the whole request.
                _emailFolderService.Delete(folder);
                throw new InvalidOperationException($"Email settings not found for folderId:{folderId}, User:{folderUser.Id};{folderUser.Email}");
            }

            if (!refreshInfoByMailbox.TryGetValue(userEmail.Id, out RevokeMailboxRefreshInfo? refreshInfo))
            {
                refreshInfo = new RevokeMailboxRefreshInfo(folderUser, userEmail);
                refreshInfoByMailbox[userEmail.Id] = refreshInfo;
            }

            if (refreshInfo.FolderIds.Add(folder.Id))
            {
                refreshInfo.Folders.Add(folder);
            }
        }

        foreach (RevokeMailboxRefreshInfo refreshInfo in refreshInfoByMailbox.Values)
        {
            List<EmailFolder> allFolders = _emailFolderRepository.GetByEmailId(refreshInfo.UserEmail.Id)
                ?? [];
            if (allFolders.Count > 0)
            {
                refreshInfo.Folders.Clear();

                HashSet<long> foldersIdsToCheck = new();

                foreach (EmailFolder folder in allFolders)
                {
                    if (folder == null || IsSkippedMailboxFolderTypeForRevokeRefresh(folder.Type))
                    {
                        continue;
                    }

                    if (!foldersIdsToCheck.Add(folder.Id))
                    {
                        continue;
                    }

                    refreshInfo.Folders.Add(folder);
                }
            }
        }

        return refreshInfoByMailbox.Values.ToList();
    }

    private void RefreshRevokeMailbox(
        User? user,
        UserEmail? userEmail,
        List<EmailFolder>? folders)
    {
        if (userEmail == null)
        {
            return;
        }

        List<RevokeEmailMessageRequestInfo>? activeRequests = _emailMessageRevokeRepository
            .GetRevokeRequests(userEmail.Email);

        // When no request is active, only local deletions are reconciled and no IMAP connection is
        // opened. The checks that follow use the request list from this call.
        if (activeRequests?.Count == 0)
        {
            FinalizeProcessedByUserDeletedRequests(userEmail.Id, userEmail.Email, activeRequests);
            return;
        }

        if (folders == null || folders.Count == 0)
        {
            FinalizeProcessedByUserDeletedRequests(userEmail.Id, userEmail.Email, activeRequests);
            return;
        }

        // Results are gathered across all folders of the mailbox and finalized once at the end, so
        // a message id found in several folders gets a single result.
        HashSet<string> processedByUserMessageIds = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> deletedMessageIds = new(StringComparer.OrdinalIgnoreCase);

        using ImapClient? imapClient = CreateFetchClient(userEmail);
        if (imapClient == null)
        {
            return;
        }

        using ImapClientDisconnectScope imapClientDisconnect = new(imapClient, _logger);
        foreach (EmailFolder? folder in folders)
        {
            // Folders already locked, or still in their quiet period, are skipped for this pass.
            if (folder == null || !TryLockFolder(folder.Id))
            {
                continue;
            }

            try
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Start revoke refresh messages for folder: {FolderId};{FolderName}",
                        folder.Id,
                        folder.Name);
                }

                RefreshRevokeMessagesInImapFolder(
                    user,
                    folder,
                    userEmail,
                    imapClient,
                    activeRequests!,
                    processedByUserMessageIds,
                    deletedMessageIds);
            }
#pragma warning disable S2139
            catch (Exception error)
            {
                _logger.LogError(error, "{FolderId}; {EMessage}", folder.Id, error.Message);
                throw;
            }
#pragma warning restore S2139
            finally
            {
                UnlockFolder(folder.Id);
            }
        }

        FinalizeProcessedByUserDeletedRequests(userEmail.Id, userEmail.Email, activeRequests);
        FinalizeRevokeResults(userEmail.Id, userEmail.Email, processedByUserMessageIds, deletedMessageIds);
    }

    private void RefreshRevokeMessagesInImapFolder(
        User? user,
        EmailFolder? folder,
        UserEmail? userEmail,
        ImapClient? imapClient,
        List<RevokeEmailMessageRequestInfo>? activeRequests,
        HashSet<string> processedByUserMessageIds,
        HashSet<string> deletedMessageIds)
    {
        // Folders are processed only while at least one recall request is active. A null list
        // stops processing in the check below.
        if (folder == null || userEmail == null || imapClient == null
            || activeRequests?.Count == 0)
        {
            return;
        }

        if (activeRequests == null)
        {
            return;
        }

        if (folder.Path == null)
        {
            _logger.LogWarning("Email folder Path can be null {FolderId};{FolderName};{UserEmailEmail}", folder.Id,
                folder.Name, userEmail.Email);
            return;
        }

        IMailFolder imapFolder = imapClient.GetFolder(folder.Path);

        try
        {
            if (!imapFolder.CanOpen)
            {
                _logger.LogWarning("Folder can not be open: {FolderId};{FolderName} Email:{UserEmailEmail}", folder.Id,
                    folder.Name, userEmail.Email);
                return;
            }

            if (!imapFolder.IsOpen)
            {
                imapFolder.Open(FolderAccess.ReadOnly);
            }

            foreach (RevokeEmailMessageRequestInfo activeRequest in activeRequests)
            {
                if (string.IsNullOrWhiteSpace(activeRequest?.MessageId))
                {
                    continue;
                }

                // Requests that already have a final result for this mailbox are skipped. This
                // avoids searching again and stops a second, conflicting result from being
                // written.
                if (HasFinalizedResultForUserEmail(
                        _emailMessageRevokeRepository.GetFinalizedResults(activeRequest.MessageId, activeRequest.Email),
                        userEmail.Id))
                {
                    continue;
                }

                // The IMAP SEARCH matches the Message-Id header by substring, so it can also
                // return messages whose header only contains the id.
                IList<UniqueId> uids = imapFolder.Search(SearchQuery.HeaderContains(
                    "Message-Id", activeRequest.MessageId));
                if (uids.Count == 0)
                {
                    continue;
                }

                List<IMessageSummary> summaries = imapFolder
                    .Fetch(uids, ImapMessageSummaryHeaders.CreateRequest(
                        MessageSummaryItems.Flags |
                        MessageSummaryItems.InternalDate))
                    .OrderBy(x => x.Index)
                    .ToList();
                if (summaries.Count == 0)
                {
                    continue;
                }

                List<long> ids = new(summaries.Count);
                foreach (IMessageSummary s in summaries)
                {
                    ids.Add(s.UniqueId.Id);
                }

                List<EmailMessage> existing = _emailMessageRepository.GetByExternalId(folder.Id, ids);
                Dictionary<long, EmailMessage> existingByUid = new(existing.Count);
                foreach (EmailMessage message in existing)
                {
                    existingByUid[message.Uid] = message;
                }

                List<UniqueId> deleteList = [];
                List<EmailMessage> revokedMessages = [];
                foreach (IMessageSummary item in summaries)
                {
                    existingByUid.TryGetValue(item.UniqueId.Id, out EmailMessage? storedMessage);

                    if (!IsAllowedRevokeFolderType(folder.Type))
                    {
                        // Outbox/Sent: обработанное сообщение считается процессным успехом без удаления в IMAP,
                        // кроме завершённой в Sent отмены (IsSent на сохранённом письме).
                        if (!IsSentMessageForRevokeProcessing(folder.Type, storedMessage))
                        {
                            processedByUserMessageIds.Add(activeRequest.MessageId);
                        }
                    }
                    else if (ImapMessageSummaryHeaders.WasRead(item))
                    {
                        processedByUserMessageIds.Add(activeRequest.MessageId);
                    }
                    else
                    {
                        deleteList.Add(item.UniqueId);
                        deletedMessageIds.Add(activeRequest.MessageId);

                        if (storedMessage != null)
                        {
                            revokedMessages.Add(storedMessage);
                        }
                    }
                }

                if (deleteList.Count > 0)
                {
                    // The folder was opened read-only for the search. Deletion needs read-write
                    // access, and reopening it discards the read-only selection.
                    imapFolder.Open(FolderAccess.ReadWrite);
                    imapFolder.AddFlags(deleteList, MessageFlags.Deleted, true);
                    imapFolder.Expunge(deleteList);

                    foreach (EmailMessage storedMessage in revokedMessages)
                    {
                        TryCleanupRevokedMessage(storedMessage, userEmail);
                    }
                }
            }
        }
        catch (ImapCommandException ex)
        {
            // When the server reports a missing mailbox, the local folder is deleted and the error
            // is logged and swallowed, so the other folders still run.
            if (ex.ResponseText.Contains("Mailbox doesn't exist"))
            {
                _emailFolderService.Delete(folder);
                _logger.LogWarning(
                    "Folder was removed {FolderId} userId:{UserId};folderId:{Id};folder:{FolderName};Message:{EMessage}",
                    folder.Id, user.Id, folder.Id, folder.Name, ex.Message);
            }

            _logger.LogError(ex,
                "userId:{UserId};folderId:{FolderId};folder:{FolderName};Message:{EMessage};ResponseText:{EResponseText};Response:{ImapCommandResponse}",
                user.Id, folder.Id, folder.Name, ex.Message, ex.ResponseText, ex.Response);
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Can not work with {UserEmailEmail};{EMessage}", userEmail.Email, error.Message);
            throw;
        }
    }

    private void RefreshMessagesInImapFolder(User? user, EmailFolder folder, UserEmail email, ImapClient? imapClient,
        HashSet<string> processedByUserMessageIds, HashSet<string> deletedMessageIds,
        EmailFolderSyncState stored,
        HashSet<string>? activeRevokeMessageIds = null,
        List<long>? mailboxFolderIds = null)
    {
        EmailSettingsItem? settings = _emailFolderService.GetSettings(user, email.Id);

        if (folder.Path == null)
        {
            _logger.LogWarning("Email folder Path can be null {FolderId};{FolderName};{EmailEmail}", folder.Id, folder.Name, email.Email);
            return;
        }

        IMailFolder imapFolder = imapClient.GetFolder(folder.Path);

        try
        {
            if (!imapFolder.CanOpen)
            {
                _logger.LogWarning("Folder can not be open: {FolderId};{FolderName} Email:{EmailEmail}", folder.Id, folder.Name, email.Email);
                return;
            }

            if (!imapFolder.IsOpen)
            {
                imapFolder.Open(FolderAccess.ReadOnly);
            }

            long currentUidValidity = (long)imapFolder.UidValidity;
            uint currentUidNextValue = imapFolder.UidNext?.Id ?? 0;

            List<UniqueId>? newByRange = null;
            UniqueIdRange? newRange = GetNewUidRange(stored, currentUidValidity, currentUidNextValue);
            if (newRange != null)
            {
                newByRange = imapFolder.Fetch(newRange, MessageSummaryItems.UniqueId).Select(r => r.UniqueId).ToList();
            }

            List<ShortEmailMessage> deleteFromStorage = [];
            List<UniqueId> uidsToFetch;
            // A full reconcile lists every UID on the server and compares it with the stored UIDs.
            // That is the only path that fills deleteFromStorage, so removals on the server are
            // applied locally only here.
            if (NeedsFullReconcile(stored, currentUidValidity, imapFolder.Count, newByRange?.Count ?? 0))
            {
                List<UniqueId> imapUids = GetMessageUids(imapFolder);

                Dictionary<long, ShortEmailMessage> emailMessages = _emailMessageRepository.GetExternalIds(folder.Id);

                //get new messages
                List<UniqueId> list = new(imapUids.Count);
                foreach (UniqueId uid in imapUids)
                {
                    if (emailMessages.ContainsKey(uid.Id) == false)
                    {
                        list.Add(uid);
                    }
                }

                // get removed messages
                Dictionary<uint, UniqueId> uidQ = imapUids.ToDictionary(x => x.Id);
                foreach (ShortEmailMessage email1 in emailMessages.Values)
                {
                    // The stored Uid is cast to uint to match the IMAP UID key type. Stored rows
                    // whose UID is no longer on the server are removed after the new messages have
                    // been saved.
                    if (uidQ.ContainsKey((uint)email1.Uid) == false)
                    {
                        deleteFromStorage.Add(email1);
                    }
                }

                uidsToFetch = list;
            }
            else
            {
                uidsToFetch = newByRange ?? [];
            }

            // When neither path yields UIDs, the last 100 messages by index are fetched again.
            // This keeps the read and important flags of recent mail in step even when no new
            // message has arrived. Example: with 250 messages on the server, the fetch covers
            // indexes 150 through the end.
            if (uidsToFetch.FastAny() == false)
            {
                // Math.Max keeps the start index at zero for folders with fewer than 100 messages.
                int fetchCount = Math.Max(imapFolder.Count - 100, 0);
                uidsToFetch = imapFolder.Fetch(fetchCount, -1, MessageSummaryItems.UniqueId).Select(r => r.UniqueId).ToList();
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "refresh messages for folder: {FolderId};{FolderName} imapCount:{ImapFolderCount} uids:{UidsCount}",
                    folder.Id, folder.Name, imapFolder.Count, uidsToFetch.Count);
            }

            #region Refresh Local Cache

            if (uidsToFetch.Count > 0)
            {
                RefreshMessageLocal(uidsToFetch, imapFolder, folder, user, settings, email, processedByUserMessageIds, 
                    deletedMessageIds, activeRevokeMessageIds, mailboxFolderIds);
            }

            #endregion Refresh Local Cache

            // Deletions run after RefreshMessageLocal. An exception that escapes earlier,
            // including a failed batch there, skips this loop entirely.
            foreach (ShortEmailMessage message in deleteFromStorage)
            {
                _emailMessageRepository.Delete(message.Id);
            }

            SafeRecalcCounters(folder.Id);
        }
        catch (ServiceNotConnectedException ex)
        {
            _logger.LogError(ex, "Can not work with {EmailEmail};{ConnectedExceptionMessage}", email.Email,
                ex.Message);
            throw;
        }
        catch (ImapCommandException ex)
        {
            // A folder missing on the server is removed locally. The error is then logged and
            // rethrown, so the caller does not record the folder as synced.
            if (ex.ResponseText.Contains("Mailbox doesn't exist"))
            {
                _emailFolderService.Delete(folder);
                _logger.LogWarning("Folder was removed {FolderId} userId:{UserId};folderId:{Id};folder:{FolderName};Message:{EMessage}",
                    folder.Id, user.Id, folder.Id, folder.Name, ex.Message);
            }

            _logger.LogError(ex, "userId:{UserId};folderId:{FolderId};folder:{FolderName};Message:{EMessage};ResponseText:{EResponseText};Response:{ImapCommandResponse}",
                user.Id, folder.Id, folder.Name, ex.Message, ex.ResponseText, ex.Response);
            throw;
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Can not work with {EmailEmail};{EMessage}", email.Email, error.Message);
            throw;
        }
    }

    #region Incremental UID sync helpers

    /// <summary>
    /// Диапазон новых UID для инкрементального fetch. Возможен только при совпадении
    /// UIDVALIDITY и монотонном росте UIDNEXT; иначе — null (нужна полная переконсистенция).
    /// </summary>
    private static UniqueIdRange? GetNewUidRange(EmailFolderSyncState? stored,
        long currentUidValidity, long currentUidNext)
    {
        if (stored == null || stored.UidValidity != currentUidValidity || stored.UidNext <= 0)
        {
            return null;
        }

        // An unchanged or lower UIDNEXT means no new messages can be found by UID alone, so no
        // range is returned and the count check decides.
        if (currentUidNext <= stored.UidNext)
        {
            return null;
        }

        // The range is open-ended up to UniqueId.MaxValue, so every message at or above the stored
        // UidNext is listed, even if UIDNEXT moves again between STATUS and FETCH.
        return new UniqueIdRange(new UniqueId((uint)stored.UidNext), UniqueId.MaxValue);
    }

    /// <summary>
    /// Полная переконсистенция папки нужна при первичном синхро, смене UIDVALIDITY
    /// или расхождении локального счётчика с IMAP.
    /// </summary>
    private static bool NeedsFullReconcile(EmailFolderSyncState? stored,
        long currentUidValidity, int currentCount, int newUidsCount)
    {
        if (stored == null || stored.UidValidity != currentUidValidity)
        {
            return true;
        }

        // Any deletion on the server makes the sum differ from the current count, and that is the
        // only way this method notices a removed message without a UIDVALIDITY change.
        return stored.MessageCount + newUidsCount != currentCount;
    }

    #endregion Incremental UID sync helpers

    #region ISyncMailboxMessages

    /// <summary>
    /// Открывает сессию синхронизации ящика. IMAP-клиент остается во владении вызывающего.
    /// </summary>
    public IEmailMailboxFetchSession? OpenMailboxSession(long userEmailId, ImapClient client)
    {
        ArgumentNullException.ThrowIfNull(client);

        UserEmail? mailBox = _userEmailRepository.GetById(userEmailId);
        if (mailBox?.EmailServer == null || !mailBox.IsImap())
        {
            return null;
        }

        User? user = _userRepository.Get(mailBox.UserId);
        if (user == null)
        {
            _logger.LogWarning("User {MailBoxUserId} does not exist", mailBox.UserId);
            return null;
        }

        List<EmailFolder>? folders = _emailFolderRepository.GetByEmailId(userEmailId);
        return new MailboxFetchSession(this, user, mailBox, client, folders,
            LoadActiveRevokeMessageIds(mailBox.Email));
    }

    #endregion ISyncMailboxMessages

    private static bool IsSyncableFolder(EmailFolder folder)
    {
        // Unknown, RemovedByUser, NewMail, Draft and the negative type values -1, -2 and -3 are
        // never synced. IsSkippedMailboxFolderTypeForRevokeRefresh must exclude the same set.
        return folder.Type != EmailFolderType.Unknown
            && folder.Type != EmailFolderType.RemovedByUser
            && folder.Type != EmailFolderType.NewMail
            && folder.Type != EmailFolderType.PersonalNamespace
            && folder.Type != EmailFolderType.OtherNamespace
            && folder.Type != EmailFolderType.SharedNamespace
            && folder.Type != EmailFolderType.Draft;
    }

    private ImapClient? CreateFetchClient(UserEmail? userEmail)
    {
        return _imapServiceProvider.GetNewImapClient(new OpenImapRequest
        {
            Email = userEmail,
            Timeout = FetchImapTimeoutMs
        });
    }

    private sealed class RevokeMailboxRefreshInfo(User? user, UserEmail userEmail)
    {
        public User? User { get; } = user;
        public UserEmail UserEmail { get; } = userEmail;
        public List<EmailFolder> Folders { get; } = [];
        public HashSet<long> FolderIds { get; } = [];
    }

    /// <summary>
    /// Одна открытая операция синхронизации ящика: владеет UserEmail, списком папок и
    /// результатами обработки отмены сообщений.
    /// </summary>
    private sealed class MailboxFetchSession(
        EmailFetchService owner,
        User? user,
        UserEmail? mailBox,
        ImapClient? client,
        List<EmailFolder>? folders,
        HashSet<string> activeRevokeMessageIds) : IEmailMailboxFetchSession
    {
        private readonly HashSet<string> _processedByUserMessageIds = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _deletedMessageIds = new(StringComparer.OrdinalIgnoreCase);

        private bool _disposed;

        private readonly List<long> _folderIds = (folders ?? [])
            .Select(x => x.Id)
            .ToList();

        /// <summary>
        /// These properties use the null-forgiving operator. A session created with a null mailbox
        /// or user throws on first use rather than at construction.
        /// </summary>
        public long UserEmailId => mailBox!.Id;

        public long UserId => user!.Id;

        public IReadOnlyList<EmailFolder> InboxFolders { get; } = (folders ?? [])
            .Where(IsSyncableFolder)
            .Where(x => x.Type == EmailFolderType.Inbox)
            .ToList();

        public IReadOnlyList<EmailFolder> OtherFolders { get; } = (folders ?? [])
            .Where(IsSyncableFolder)
            .Where(x => x.Type != EmailFolderType.Inbox)
            .ToList();

        public bool SyncFolder(EmailFolder folder)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(MailboxFetchSession));
            }

            if (folder?.Path == null)
            {
                return false;
            }

            try
            {
                // ReadStatus issues an IMAP STATUS and does not select the folder. The sync state
                // it returns becomes the new baseline, but only after the refresh below has
                // succeeded.
                EmailFolderSyncState current = ReadStatus(folder);
                EmailFolderSyncState? stored = owner._folderSyncStateRepository.Get(folder.Id);
                DateTime utcNow = owner._clock.UtcNow.UtcDateTime;
                bool stateUnchanged = IsUnchanged(stored, current);
                bool needsRevokeRefresh = activeRevokeMessageIds.Count > 0;
                // A folder is skipped only when its state is unchanged, no recall requests are
                // active, and it was synced within the last 15 minutes. The time check lets flag
                // changes that leave UIDNEXT and the count unchanged still be picked up on servers
                // without CONDSTORE.
                if (stateUnchanged && !needsRevokeRefresh
                    && stored!.LastSyncAt > utcNow - FolderFlagsResyncInterval)
                {
                    return false;
                }

                // stored may be null here. The helpers treat a null state as a first sync and do a
                // full reconcile.
                owner.RefreshMessagesInImapFolder(user, folder, mailBox!, client!, _processedByUserMessageIds,
                    _deletedMessageIds, stored!, activeRevokeMessageIds, _folderIds);

                // LastSyncAt and the new state are saved only after a successful refresh, so a
                // failed folder is retried on the next run.
                current.LastSyncAt = utcNow;
                owner._folderSyncStateRepository.Save(current);
                return true;
            }
#pragma warning disable S2139
            catch (Exception error) when (client!.IsConnected)
            {
                owner._logger.LogError(error, "Can not sync folder:{FolderId};Type:{FolderType};Email:{Email};Message:{Message}",
                    folder.Id, folder.Type, mailBox!.Email, error.Message);
                return false;
            }
#pragma warning restore S2139
        }

        /// <summary>Завершение операции: финализация результатов отмены по обработанным UID.</summary>
        public void Complete()
        {
            owner.FinalizeProcessedByUserDeletedRequests(mailBox!.Id, mailBox.Email);
            owner.FinalizeRevokeResults(mailBox.Id, mailBox.Email, _processedByUserMessageIds, _deletedMessageIds);
        }

        /// <summary>
        /// Dispose only sets the flag. The IMAP client belongs to the caller and is neither
        /// disconnected nor disposed here.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        private EmailFolderSyncState ReadStatus(EmailFolder folder)
        {
            IMailFolder imapFolder = client!.GetFolder(folder.Path!);
            // HIGHESTMODSEQ is requested only when the server supports CONDSTORE. Otherwise it is
            // stored as 0, so it never affects the comparison in IsUnchanged.
            bool hasHighestModSeq = client.Capabilities.HasFlag(ImapCapabilities.CondStore);
            StatusItems items = StatusItems.UidValidity | StatusItems.UidNext | StatusItems.Count;
            if (hasHighestModSeq)
            {
                items |= StatusItems.HighestModSeq;
            }

            // STATUS of the folder the session has selected answers the session's last view of it, so a NOOP
            // brings that view up to date first.
            if (imapFolder.IsOpen)
            {
                client.NoOp();
            }

            imapFolder.Status(items);
            return new EmailFolderSyncState
            {
                FolderId = folder.Id,
                UidValidity = (long)imapFolder.UidValidity,
                UidNext = (long)(imapFolder.UidNext?.Id ?? 0),
                MessageCount = imapFolder.Count,
                HighestModSeq = hasHighestModSeq ? (long)Math.Min(imapFolder.HighestModSeq, long.MaxValue) : 0L
            };
        }

        private static bool IsUnchanged(EmailFolderSyncState? stored, EmailFolderSyncState current)
        {
            return stored != null
                && stored.UidValidity == current.UidValidity
                && stored.UidNext == current.UidNext
                && stored.MessageCount == current.MessageCount
                && stored.HighestModSeq == current.HighestModSeq;
        }
    }

    private static List<UniqueId> GetMessageUids(IMailFolder folder)
    {
        return folder
            .Fetch(0, -1, MessageSummaryItems.UniqueId)
            .Select(r => r.UniqueId)
            .ToList();
    }

    private void RefreshMessageLocal(List<UniqueId> uids, IMailFolder imapFolder,
        EmailFolder? folder, User? user, EmailSettingsItem? settings, UserEmail? userEmail,
        HashSet<string> processedByUserMessageIds, 
        HashSet<string> deletedMessageIds,
        HashSet<string>? activeRevokeMessageIds = null,
        List<long>? mailboxFolderIds = null)
    {
        if (folder == null)
        {
            throw new ApiException(ApiStatusCode.InvalidArgument,
                $"Email folder null; user.Id:{user!.Id};{userEmail?.Email}");
        }

        if (imapFolder == null)
        {
            throw new ApiException(ApiStatusCode.InvalidArgument, 
                $"IMap folder null; user.Id:{user!.Id};{userEmail?.Email}");
        }

        string dictionaryKey = folder.Id.ToString(CultureInfo.InvariantCulture);

        // All work on one folder runs inside the lock container keyed by the folder id. The
        // invariant-culture string keeps the key the same whatever the thread culture is.
        _container.Run(dictionaryKey, () =>
        {
            List<UniqueId> deleteList = [];
            List<(string MessageId, string Email, long UserEmailId)> revokeSuccesses = [];
            List<EmailMessage> revokedMessages = [];
            List<MessageLinkedEventInvite> invites = [];
            bool needPurge = false;
            List<PersistEmailMessage> saveList = new(100);
            // UIDs are processed in batches of 100. Each batch is one IMAP FETCH and one database
            // lookup, and saving is triggered once 100 pending items have built up.
            uids.Batch(100, uidItems =>
            {
                try
                {
                    // Summaries are ordered by sequence index, so messages are handled in mailbox
                    // order whatever order the server returns them in.
                    List<IMessageSummary> listSummary = imapFolder.Fetch(uidItems, ImapMessageSummaryHeaders.CreateRequest(
                            MessageSummaryItems.EmailId |
                            MessageSummaryItems.Flags | 
                            MessageSummaryItems.UniqueId))
                        .OrderBy(x => x.Index)
                        .ToList();

                    List<long> ids = uidItems.Select(x => (long)x.Id).ToList();
                    List<EmailMessage> existing = _emailMessageRepository.GetByExternalId(folder.Id, ids);
                    Dictionary<long, EmailMessage> existingByUid = new(existing.Count);
                    foreach (EmailMessage message in existing)
                    {
                        existingByUid[message.Uid] = message;
                    }

                    foreach (IMessageSummary item in listSummary)
                    {
                        bool canRevoke = false;

                        existingByUid.TryGetValue(item.UniqueId.Id, out EmailMessage? storedMessage);

                        string? instantMessageId = ImapMessageSummaryHeaders.GetMessageId(item);
                        bool hasActiveRevokeRequest = HasActiveRevokeRequest(instantMessageId, userEmail!.Email,
                            activeRevokeMessageIds);

                        bool isAllowedRevokeFolderType = IsAllowedRevokeFolderType(folder.Type);

                        // A message with an active recall request is deleted only in Inbox, Trash,
                        // Spam or custom folders and only while it is unread. A message the user
                        // has already read is recorded as processed by the user, which is later
                        // reported as a failure.
                        if (hasActiveRevokeRequest)
                        {
                            if (!isAllowedRevokeFolderType)
                            {
                                // Outbox/Sent: обработанное сообщение считается процессным успехом без удаления в IMAP,
                                // кроме завершённой в Sent отмены (IsSent на сохранённом письме).
                                if (!IsSentMessageForRevokeProcessing(folder.Type, storedMessage))
                                {
                                    processedByUserMessageIds.Add(instantMessageId!);
                                }
                            }
                            else if (ImapMessageSummaryHeaders.WasRead(item))
                            {
                                processedByUserMessageIds.Add(instantMessageId!);
                            }
                            else
                            {
                                canRevoke = true;

                                deleteList.Add(item.UniqueId);

                                revokeSuccesses.Add((instantMessageId!, userEmail.Email, userEmail.Id));
                            }
                        }

                        // The message carries a \Deleted flag but has not yet been expunged on the
                        // server.
                        bool imapDeleted = item.Flags.HasValue
                            && item.Flags.Value.HasFlag(MessageFlags.Deleted);

                        // For a message already stored, a recall queues the local row for cleanup,
                        // and a \Deleted flag removes the local row at once so that UID reuse
                        // cannot create duplicates. Otherwise only changed flags are saved.
                        if (storedMessage != null)
                        {
                            if (canRevoke)
                            {
                                revokedMessages.Add(storedMessage);
                            }
                            else if (imapDeleted)
                            {
                                // Сообщение удалено другим клиентом до нашей загрузки новых сообщений.
                                // Убираем его локально, чтобы переработка UID не плодила дубликаты.
                                _emailMessageRepository.Delete(storedMessage.Id);
                            }
                            else
                            {
                                bool actualImportant = ImapMessageSummaryHeaders.IsImportant(item);
                                bool actualWasRead = ImapMessageSummaryHeaders.WasRead(item);
                                bool originalWasRead = storedMessage.WasRead;
                                bool originalImportant = storedMessage.Important;

                                bool mustUpdateFlags = false;
                                if (actualImportant != storedMessage.Important)
                                {
                                    storedMessage.Important = actualImportant;
                                    mustUpdateFlags = true;
                                }

                                if (actualWasRead != storedMessage.WasRead)
                                {
                                    storedMessage.WasRead = actualWasRead;
                                    mustUpdateFlags = true;
                                }

                                if (mustUpdateFlags)
                                {
                                    // The original flag values are kept so that
                                    // DropConcurrentlyChanged can discard this update if a user
                                    // changed the message in the meantime.
                                    saveList.Add(new PersistEmailMessage
                                    {
                                        MimeMessage = null,
                                        EmailMessage = storedMessage,
                                        CheckConcurrentFlags = true,
                                        OriginalWasRead = originalWasRead,
                                        OriginalImportant = originalImportant
                                    });
                                }
                            }
                        }
                        else if (imapDeleted)
                        {
                            needPurge = true;
                        }
                        else if (!canRevoke)
                        {
                            MimeMessage mimeMessage;
                            try
                            {
                                mimeMessage = imapFolder.GetMessage(item.UniqueId);
                            }
                            catch (ServiceNotConnectedException exception)
                            {
                                _logger.LogError(exception,
                                    "{UserEmailEmail}; imapFolder {ImapFolderFullName} messageSummary {MessageSummaryIndex}",
                                    userEmail.Email, imapFolder.FullName, item.Index);
                                throw;
                            }
                            catch (Exception exception)
                            {
                                // Одно испорченное письмо не должно рвать синхронизацию всего ящика.
                                _logger.LogError(exception,
                                    "imapFolder {ImapFolderFullName} messageSummary {MessageSummaryIndex};UniqueId:{MessageSummaryUniqueId}",
                                    imapFolder.FullName, item.Index, item.UniqueId);
                                continue;
                            }

                            (EmailMessage emailMessage, MessageLinkedEventInvite? invite) =
                                MimeMessageToEmailMessageEntity(_xssProtectionService, mimeMessage, item, folder, user,
                            userEmail.Email);

                            CompletionReplyToId(emailMessage, userEmail, user!, mailboxFolderIds);

                            saveList.Add(new PersistEmailMessage
                            {
                                MimeMessage = mimeMessage,
                                EmailMessage = emailMessage,
                                IsNew = true
                            });

                            if (invite != null)
                            {
                                if (_logger.IsEnabled(LogLevel.Information))
                                {
                                    _logger.LogInformation(
                                        "Invite found {MessageSummaryUniqueId};user.Id:{UserId};CalDavBody:{InviteCalDavBody}",
                                        item.UniqueId, user!.Id, invite.CalDavBody);
                                }

                                invites.Add(invite);
                            }
                        }
                    }

                    // A save is triggered once 100 items are pending. SaveMessages empties
                    // saveList and invites, so the leftover items are flushed after the loop.
                    if (saveList.Count >= 100)
                    {
                        SaveMessages(folder, saveList, invites, user!, userEmail, settings!);
                    }
                }
                catch (ServiceNotConnectedException ex)
                {
                    _logger.LogError(
                        ex, "Feed email messages error Id:{UserId};Email:{UserEmail};{ConnectedExceptionMessage}", user!.Id,
                        user.Email, ex.Message);
                    throw;
                }
                catch (Exception exception)
                {
                    _logger.LogError(
                        exception, "Feed email messages error Id:{UserId};Email:{UserEmail};{EMessage}", user!.Id,
                        user.Email, exception.Message);
                    throw;
                }
            });

            if (saveList.Count > 0)
            {
                SaveMessages(folder!, saveList, invites, user!, userEmail!, settings!);
            }

            // The folder is reopened read-write only when there is something to delete. Expunge
            // with a UID list removes only the recalled messages and leaves other \Deleted
            // messages alone. Successful recalls are recorded only after the expunge has gone
            // through.
            if (deleteList.Count > 0)
            {
                imapFolder.Open(FolderAccess.ReadWrite);

                imapFolder.AddFlags(deleteList, MessageFlags.Deleted, true);
                imapFolder.Expunge(deleteList);

                foreach ((string messageId, _, _) in revokeSuccesses)
                {
                    deletedMessageIds.Add(messageId);
                }

                foreach (EmailMessage storedMessage in revokedMessages)
                {
                    TryCleanupRevokedMessage(storedMessage, userEmail!);
                }
            }
            else if (needPurge)
            {
                // When recalled messages were deleted in the branch above, this purge does not run
                // in the same pass.
                imapFolder.Open(FolderAccess.ReadWrite);
                imapFolder.Expunge();
            }
        });
    }

    private void CompletionReplyToId(EmailMessage? newMessage, UserEmail? userEmail, User user,
        List<long>? mailboxFolderIds = null)
    {
        if (userEmail != null)
        {
            if (newMessage.MimeReplyToId != null)
            {
                // A preloaded list of folder ids saves one query per new reply. Without one, the
                // reply lookup searches all folders of the mailbox.
                List<long> folderIds = mailboxFolderIds
                    ?? _emailFolderRepository.GetByEmailId(userEmail.Id)!
                        .Select(f => f.Id)
                        .ToList();
                EmailMessage? emailMessage = _emailService
                    .GetMessages(new GetEmailByEmailIdMessageRequest
                    {
                        User = user,
                        FolderIds = folderIds,
                        MessageId = newMessage.MimeReplyToId
                    })
                    .Items
                    .FirstOrDefault();
                if (emailMessage != null)
                {
                    newMessage.ReplyToId = emailMessage.Id;
                }
            }
        }
    }

    #region Revoke message

    /// <summary>
    /// With a preloaded set, lookup uses the trimmed Message-Id and ordinal matching. Without one,
    /// the repository is queried once per message.
    /// </summary>
    private bool HasActiveRevokeRequest(string? messageId, string email,
        HashSet<string>? activeRevokeMessageIds = null)
    {
        if (activeRevokeMessageIds != null)
        {
            string? normalizedMessageId = string.IsNullOrWhiteSpace(messageId) ? null : messageId.Trim();

            return normalizedMessageId != null && activeRevokeMessageIds.Contains(normalizedMessageId);
        }

        return _emailMessageRevokeRepository.IsRevokeRequest(messageId, email);
    }

    /// <summary>
    /// This loads the active recall requests once per mailbox session. Ids are trimmed and compared
    /// ordinally, matching the lookup in HasActiveRevokeRequest.
    /// </summary>
    private HashSet<string> LoadActiveRevokeMessageIds(string email)
    {
        return (_emailMessageRevokeRepository.GetRevokeRequests(email) ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x?.MessageId))
            .Select(x => x.MessageId!.Trim())
            .ToHashSet(StringComparer.Ordinal);
    }

    private static bool IsAllowedRevokeFolderType(EmailFolderType folderType)
    {
        return folderType switch
        {
            EmailFolderType.Inbox => true,
            EmailFolderType.Trash => true,
            EmailFolderType.Spam => true,
            EmailFolderType.Custom => true,
            _ => false,
        };
    }

    /// <summary>
    /// A stored message decides from its own WasSent flag. Without one, the folder type decides,
    /// and only Sent counts as sent.
    /// </summary>
    private static bool IsSentMessageForRevokeProcessing(EmailFolderType folderType,
        EmailMessage? storedMessage)
    {
        if (storedMessage != null)
        {
            return storedMessage.WasSent;
        }

        return folderType == EmailFolderType.Sent;
    }

    /// <summary>
    /// WasSent is true only for messages in a Sent folder whose sender matches the mailbox address.
    /// </summary>
    private static bool ResolveWasSent(EmailFolderType folderType, string? senderAddress,
        string mailboxEmail)
    {
        if (folderType != EmailFolderType.Sent)
        {
            return false;
        }

        return AddressTools.IsOutgoingForMailbox(senderAddress, mailboxEmail);
    }

    private static bool IsSkippedMailboxFolderTypeForRevokeRefresh(EmailFolderType folderType)
    {
        return folderType switch
        {
            EmailFolderType.Unknown => true,
            EmailFolderType.RemovedByUser => true,
            EmailFolderType.NewMail => true,
            _ => folderType == EmailFolderType.PersonalNamespace || folderType == EmailFolderType.OtherNamespace || folderType == EmailFolderType.SharedNamespace
                || folderType == EmailFolderType.Draft,
        };
    }

    #endregion Revoke message

    /// <summary>
    /// Requests older than _revokeRequestTtlDays (1 day) are closed with a failure for every
    /// recipient mailbox that has no final result yet. The failure is RevokedBeforeOpen when the
    /// message was deleted locally, and Timeout otherwise. The requests are then deleted.
    /// </summary>
    public void ExpireRevokeRequests()
    {
        DateTime expirationBefore = _clock.UtcNow.UtcDateTime.AddDays(-_revokeRequestTtlDays);

        List<RevokeEmailMessageRequestInfo>? expired =
            _emailMessageRevokeRepository.GetExpiredRevokeRequests(expirationBefore);
        if (expired == null || expired.Count == 0)
        {
            return;
        }

        List<RevokeEmailMessageResultInfo> results = [];

        foreach (RevokeEmailMessageRequestInfo request in expired)
        {
            List<UserEmail>? recipientMailboxes = _userEmailRepository.GetAllByEmail(request.Email);
            bool hasUnknownRecipient = false;
            List<RevokeEmailMessageResultInfo> finalizedResults =
                _emailMessageRevokeRepository.GetFinalizedResults(request.MessageId, request.Email);
            HashSet<long> reconciledMailboxIds = [];
            foreach (RevokeEmailMessageResultInfo finalizedResult in finalizedResults)
            {
                if (finalizedResult.UserEmailId.HasValue)
                {
                    reconciledMailboxIds.Add(finalizedResult.UserEmailId.Value);
                }
                else
                {
                    hasUnknownRecipient = true;
                }
            }

            if (recipientMailboxes?.Count > 0)
            {
                foreach (UserEmail mailbox in recipientMailboxes)
                {
                    if (reconciledMailboxIds.Contains(mailbox.Id))
                    {
                        continue;
                    }

                    RevokeEmailMessageFailureReason reason = _emailMessageRepository
                        .WasDeleted(request.MessageId, mailbox.Id, false)
                        ? RevokeEmailMessageFailureReason.RevokedBeforeOpen
                        : RevokeEmailMessageFailureReason.Timeout;
                    results.Add(new RevokeEmailMessageResultInfo
                    {
                        MessageId = request.MessageId,
                        Email = request.Email,
                        UserEmailId = mailbox.Id,
                        Result = RevokeEmailMessageResult.Failed,
                        FailureReason = reason
                    });
                }

                continue;
            }

            // When no mailbox exists for the recipient address, one Timeout result without a
            // mailbox id is written. It is skipped if such an unattributed result already exists.
            if (!hasUnknownRecipient)
            {
                results.Add(new RevokeEmailMessageResultInfo
                {
                    MessageId = request.MessageId,
                    Email = request.Email,
                    Result = RevokeEmailMessageResult.Failed,
                    FailureReason = RevokeEmailMessageFailureReason.Timeout
                });
            }
        }

        // Results are saved before the requests are deleted, so an expired request is never
        // dropped without its outcome being recorded.
        _emailMessageRevokeRepository.SaveRevokeResults(results);

        foreach (RevokeEmailMessageRequestInfo request in expired)
        {
            _emailMessageRevokeRepository.DeleteRevokeRequest(request.MessageId, request.Email);
        }
    }

    #region IEmailRefreshService

    /// <summary>
    /// The steps run in a fixed order: the folder tree is refreshed before the folder list goes
    /// into the session, Inbox folders are synced before the others, and recall results are
    /// finalized last.
    /// </summary>
    public async Task Refresh(long userEmailId, ImapClient client, EmailRefreshOptions options)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(options);

        using ISessionContext session = _sessionProvider.Get();

        UserEmail? mailBox = _userEmailRepository.GetById(userEmailId, session);
        if (mailBox == null)
        {
            _logger.LogWarning("UserEmail {UserEmailId} does not exist", userEmailId);
            return;
        }

        User? user = _userRepository.Get(mailBox.UserId, session);
        if (user == null)
        {
            _logger.LogWarning("User {UserId} does not exist", mailBox.UserId);
            return;
        }

        List<EmailFolder>? folders = _emailFolderRepository.GetByEmailId(userEmailId, session);
        if (folders == null || folders.Count == 0)
        {
            _logger.LogWarning("No folders found for userEmailId: {UserEmailId}", userEmailId);
            return;
        }

        if (options.RefreshFolderTree)
        {
            _emailFolderService.RefreshImapFolders(user, mailBox, client, session);
        }

        // The active recall ids are loaded once here, so requests created during this refresh are
        // handled only on the next run.
        MailboxFetchSession fetchSession = new(this, user, mailBox, client, folders,
            LoadActiveRevokeMessageIds(mailBox.Email));
        if (options.FetchInbox)
        {
            foreach (EmailFolder inboxFolder in fetchSession.InboxFolders)
            {
                fetchSession.SyncFolder(inboxFolder);
            }
        }

        if (options.FetchOther)
        {
            foreach (EmailFolder otherFolder in fetchSession.OtherFolders)
            {
                fetchSession.SyncFolder(otherFolder);
            }
        }

        fetchSession.Complete();
    }

    #endregion IEmailRefreshService

    /// <summary>
    /// A message id that is both deleted and processed by the user counts as a failure, because
    /// that check comes first. A local deletion record also turns a deletion into a
    /// RevokedBeforeOpen failure.
    /// </summary>
    private void FinalizeRevokeResults(long userEmailId, string email,
        HashSet<string> processedByUserMessageIds, HashSet<string> deletedMessageIds)
    {
        HashSet<string> messageIds = new(deletedMessageIds, StringComparer.OrdinalIgnoreCase);
        messageIds.UnionWith(processedByUserMessageIds);

        foreach (string messageId in messageIds)
        {
            if (processedByUserMessageIds.Contains(messageId)
                || _emailMessageRepository.WasDeleted(messageId, userEmailId, false))
            {
                SaveRevokeResultAndTryFinalize(messageId, email, userEmailId,
                    RevokeEmailMessageResult.Failed, RevokeEmailMessageFailureReason.RevokedBeforeOpen);
            }
            else if (deletedMessageIds.Contains(messageId))
            {
                SaveRevokeResultAndTryFinalize(messageId, email, userEmailId,
                    RevokeEmailMessageResult.Success);
            }
        }
    }

    /// <summary>
    /// A null or empty list means no result exists for the mailbox yet.
    /// </summary>
    private static bool HasFinalizedResultForUserEmail(List<RevokeEmailMessageResultInfo>?
        finalizedResults, long userEmailId)
    {
        if (finalizedResults?.Count == 0)
        {
            return false;
        }

        if (finalizedResults != null)
        {
            foreach (RevokeEmailMessageResultInfo result in finalizedResults)
            {
                if (result.UserEmailId.HasValue && result.UserEmailId.Value == userEmailId)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// When activeRequests is null, the requests are loaded from the repository. A repository
    /// result of null would throw at the Count check.
    /// </summary>
    private void FinalizeProcessedByUserDeletedRequests(long userEmailId, string email,
        List<RevokeEmailMessageRequestInfo>? activeRequests = null)
    {
        activeRequests ??= _emailMessageRevokeRepository.GetRevokeRequests(email);

        if (activeRequests.Count == 0)
        {
            return;
        }

        foreach (RevokeEmailMessageRequestInfo request in activeRequests)
        {
            if (_emailMessageRepository.WasDeleted(request.MessageId, userEmailId, false))
            {
                SaveRevokeResultAndTryFinalize(request.MessageId, email, userEmailId,
                    RevokeEmailMessageResult.Failed, RevokeEmailMessageFailureReason.RevokedBeforeOpen);
            }
        }
    }

    /// <summary>
    /// After each result is saved, the request is deleted once every mailbox registered for the
    /// address has a result. When no mailbox is registered, the request is deleted only after an
    /// unattributed result exists.
    /// </summary>
    private void SaveRevokeResultAndTryFinalize(string messageId, string email, long userEmailId,
        RevokeEmailMessageResult result,
        RevokeEmailMessageFailureReason failureReason = RevokeEmailMessageFailureReason.None)
    {
        _emailMessageRevokeRepository.SaveRevokeResults(new List<RevokeEmailMessageResultInfo>
        {
            new()
            {
                MessageId = messageId,
                Email = email,
                UserEmailId = userEmailId,
                Result = result,
                FailureReason = failureReason
            }
        });

        List<UserEmail>? recipientMailboxes = _userEmailRepository.GetAllByEmail(email);
        List<RevokeEmailMessageResultInfo> finalizedResults =
            _emailMessageRevokeRepository.GetFinalizedResults(messageId, email);
        // With no recipient mailbox, only a result without a mailbox id, as written by
        // ExpireRevokeRequests, closes the request.
        if (recipientMailboxes == null || recipientMailboxes.Count == 0)
        {
            if (finalizedResults.Any(x => !x.UserEmailId.HasValue))
            {
                _emailMessageRevokeRepository.DeleteRevokeRequest(messageId, email);
            }

            return;
        }

        HashSet<long> reconciledMailboxIds = [];
        foreach (RevokeEmailMessageResultInfo finalizedResult in finalizedResults)
        {
            if (finalizedResult.UserEmailId.HasValue)
            {
                reconciledMailboxIds.Add(finalizedResult.UserEmailId.Value);
            }
        }

        bool allRecipientsReconciled = true;
        foreach (UserEmail mailbox in recipientMailboxes)
        {
            if (!reconciledMailboxIds.Contains(mailbox.Id))
            {
                allRecipientsReconciled = false;
                break;
            }
        }

        if (allRecipientsReconciled)
        {
            _emailMessageRevokeRepository.DeleteRevokeRequest(messageId, email);
        }
    }

    /// <summary>
    /// Counter recalculation failures are only logged, so a sync does not fail after its data has
    /// been saved.
    /// </summary>
    private void SafeRecalcCounters(long folderId)
    {
        try
        {
            _emailMessageRepository.RecalcFolderCounters([folderId]);
        }
        catch (Exception error)
        {
            _logger.LogError(error, "RecalcFolderCounters failed");
        }
    }

    private void CleanupRevokedMessage(EmailMessage? storedMessage, UserEmail userEmail)
    {
        if (storedMessage == null || userEmail == null)
        {
            return;
        }

        _emailMessageRepository.Delete(storedMessage.Id);
        SafeRecalcCounters(storedMessage.FolderId);

        // The auto-action key is the MD5 of the message id and its Date as formatted text, so it
        // matches only when Date is formatted the same way here as where the key was made.
        string messageAutoId = $"{storedMessage.Id}_{storedMessage.Date}".ComputeMd5String();
        _emailMessageAutoActionsRepository.Delete([messageAutoId], userEmail.Id);

        if (string.IsNullOrWhiteSpace(storedMessage.ThreadId))
        {
            return;
        }

        List<EmailMessage>? thread = _emailMessageRepository.GetThread(userEmail.Id, storedMessage.ThreadId);
        if (!thread.FastAny())
        {
            return;
        }

        // After the recalled message is removed, the attachment and child flags of the rest of the
        // thread are recalculated and saved without reindexing.
        bool hasAttachments = thread.Any(x => x.HasAttachments);
        bool hasChildren = thread.Count > 1;
        foreach (EmailMessage item in thread)
        {
            item.HasThreadAttachments = hasAttachments;
            item.HasChildren = hasChildren;
        }

        _emailMessageService.SaveMessages(new PersistEmailMessageRequest
        {
            Items = thread,
            Source = nameof(CleanupRevokedMessage),
            NeedIndexing = false
        });
    }

    /// <summary>
    /// Cleanup errors are logged and swallowed because the message has already been expunged on the
    /// server, so the recall result must still be recorded.
    /// </summary>
    private void TryCleanupRevokedMessage(EmailMessage? storedMessage, UserEmail? userEmail)
    {
        try
        {
            CleanupRevokedMessage(storedMessage, userEmail);
        }
        catch (Exception error)
        {
            _logger.LogError(error,
                "Cleanup after successful revoke failed. MessageId={MessageId}; EmailMessageId={EmailMessageId}; UserEmailId={UserEmailId}",
                storedMessage?.MessageId, storedMessage?.Id, userEmail?.Id);
        }
    }

    #region save messages

    /// <summary>
    /// Удаляет из batch SaveMessages обновления флагов чтения/важности, если сообщение
    /// за время синхронизации было изменено или удалено.
    /// </summary>
    internal void DropConcurrentlyChanged(List<PersistEmailMessage> saveList)
    {
        // Only flag updates of stored messages are checked. New messages and updates without a
        // persisted id are always kept.
        List<PersistEmailMessage> persisted = saveList
            .Where(x => x.IsNew is false && x.CheckConcurrentFlags && x.EmailMessage is { Id: > 0 })
            .ToList();

        if (persisted.Count == 0)
        {
            return;
        }

        try
        {
            Dictionary<long, EmailMessage> freshLookup = _emailMessageRepository
                .GetByIds(persisted.Select(x => x.EmailMessage!.Id).ToList(), false)
                .ToDictionary(x => x.Id);

            foreach (PersistEmailMessage message in persisted)
            {
                if (!freshLookup.TryGetValue(message.EmailMessage!.Id, out EmailMessage? fresh))
                {
                    // Сообщение исчезло между загрузкой и сохранением (Remove/Delete); отбрасываем.
                    saveList.Remove(message);
                    continue;
                }

                // An update is dropped if the stored flags no longer match the values read before
                // the update, or if the message has moved to another folder. This keeps a stale
                // IMAP snapshot from overwriting a change made by the user.
                bool staleByFlags = fresh.WasRead != message.OriginalWasRead
                    || fresh.Important != message.OriginalImportant;
                bool stalePosition = fresh.FolderId != message.EmailMessage.FolderId;
                if (staleByFlags || stalePosition)
                {
                    _logger.LogInformation(
                        "Fetch skipped stale flags update: message {MessageId} was changed concurrently (WasRead {Old}->{Current})",
                        fresh.Id, message.OriginalWasRead, fresh.WasRead);
                    saveList.Remove(message);
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Can not check concurrent flags changes: {Message}", exception.Message);
        }
    }

    private void SaveMessages(EmailFolder folder, List<PersistEmailMessage> saveList,
        List<MessageLinkedEventInvite> invites, User user, UserEmail email, EmailSettingsItem settings)
    {
        _logger.LogWarning(
            "Save messages folder:{FolderPath};Email:{EmailEmail};Count:{SaveListCount};Invites:{InvitesCount};folderId:{FolderId};Id:{EmailId}",
            folder.Path, email.Email, saveList.Count, invites.Count, folder.Id, email.Id);

        // Stale updates are removed before anything is written, so attachments, notifications and
        // mark-as-read entries are built only from the remaining items.
        DropConcurrentlyChanged(saveList);

        List<EmailMessage> emailMessages = saveList.Select(x => x.EmailMessage).ToList();
        // Attachment streams are saved as files and closed before the messages are saved, so each
        // message stores a file id instead of the content.
        SaveEmailAttachmentEmb(user, emailMessages);
        try
        {
            _emailMessageService.SaveMessages(new PersistEmailMessageRequest
            {
                Items = emailMessages,
                Source = nameof(SaveMessages),
                NeedIndexing = true
            });
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Message:{EMessage}", exception.Message);
            // If the batch save fails, each message is saved on its own so that one bad message
            // does not lose the rest. Messages that still fail keep Id 0 and are logged below.
            RetrySave(folder, user, emailMessages);
        }

        // An Id above 0 marks a new message that was saved. Only those trigger a bell
        // notification, calendar invitation processing and filters.
        List<EmailMessage> bellMessages = saveList
            .Where(x => x.IsNew && x.EmailMessage.Id > 0)
            .Select(x => x.EmailMessage)
            .ToList();
        foreach (PersistEmailMessage item in saveList
                     .Where(x => x.IsNew && x.EmailMessage.Id == 0))
        {
            EmailMessage emailMessage = item.EmailMessage;
            _logger.LogError("Email message not persisted ExternalId:{EmailMessageExternalId};Date:{EmailMessageDate};FolderId:{EmailMessageFolderId};OwnerId:{EmailMessageOwnerId}",
                emailMessage.ExternalId, emailMessage.Date, emailMessage.FolderId, emailMessage.OwnerId);
        }

        if (bellMessages.Count > 0)
        {
            _singleRmqBus.Publish(new EmailBellNotificationMessage
            {
                Items = bellMessages
            });

            // Invitations are processed only when at least one new message was saved. A failure in
            // one invitation is logged and does not stop the others.
            foreach (MessageLinkedEventInvite invite in invites)
            {
                try
                {
                    _eventInvitationService.ProcessCalendarObject(invite.EmailMessage, user, invite.CalDavBody);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "{EStackTrace}", exception.StackTrace);
                }
            }
        }

        MarkAsReadEmailMessage markAsReadMessage = new()
        {
            Items = new(saveList.Count)
        };
        foreach (PersistEmailMessage item in saveList)
        {
            EmailMessage emailMessage = item.EmailMessage;

            MimeMessage? mimeMessage = item.MimeMessage;

            if (emailMessage.WasRead == false)
            {
                markAsReadMessage.Items.Add(new EmailMarkAsRead
                {
                    Date = emailMessage.Date,
                    To = [email.Email],
                    CsMd5 = emailMessage.CsMd5,
                    CsUid = emailMessage.CsUid,
                    FolderId = emailMessage.FolderId,
                    Id = emailMessage.Id,
                    OwnerId = emailMessage.OwnerId,
                    WasRead = emailMessage.WasRead
                });
            }

            if (mimeMessage != null)
            {
                LinkChildren(mimeMessage, emailMessage, user);
            }
        }

        if (bellMessages.Count > 0)
        {
            _emailService.FilterApply(bellMessages, folder, user, settings);
        }

        // The lists belong to RefreshMessageLocal, so clearing them here resets its batch between
        // saves.
        saveList.Clear();
        bellMessages.Clear();
        invites.Clear();

        // The mark-as-read message is published even when it has no items.
        _singleRmqBus.Publish(markAsReadMessage);
    }

    private static (EmailMessage message, MessageLinkedEventInvite? invite)
        MimeMessageToEmailMessageEntity(IXssProtectionService service, MimeMessage message,
            IMessageSummary messageSummary,
            EmailFolder emailFolder, User? user, string mailboxEmail)
    {
        InternetAddressList? fromAddressList = message.From;
        List<EmailMessageAddress> emailMessageAddressList = new();
        foreach (InternetAddress fromAddress in fromAddressList)
        {
            if (fromAddress is MailboxAddress mailboxAddress)
            {
                AddMailBox(user!, mailboxAddress, emailMessageAddressList);
            }
            else
            {
                GroupAddress? groupAddress = fromAddress as GroupAddress;
                if (groupAddress != null)
                {
                    foreach (InternetAddress address in groupAddress.Members)
                    {
                        AddMailBox(user!, address as MailboxAddress, emailMessageAddressList);
                    }
                }
            }
        }

        EmailMessageAddress? from = emailMessageAddressList.FirstOrDefault();
        if (from != null)
        {
            from.Name = service.Sanitize(from.Name);
            from.Address = service.Sanitize(from.Address);
        }

        // The content hash combines the sender, subject, UTC date and Message-Id. An empty string
        // stands in for a message without a sender.
        string md5 = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}",
            message.From.Mailboxes.Any() ? message.From.Mailboxes.First().Address : "",
            message.Subject, message.Date.UtcDateTime, message.MessageId).GetMd5();

        int typeNumber = emailFolder.Type switch
        {
            EmailFolderType.Inbox => 1,
            EmailFolderType.Sent => 2,
            EmailFolderType.Draft => 3,
            EmailFolderType.Errors => 4,
            EmailFolderType.Spam => 5,
            EmailFolderType.Trash => 6,
            _ => 0
        };
        // The key combines the UID with a number for the folder type, so messages from different
        // folder types do not collide. Example: UID 42 in Spam gives "42-5", and custom folders
        // use 0.
        string csUid = $"{messageSummary.UniqueId}-{typeNumber}";
        EmailMessage emailMessage = new()
        {
            MessageId = message.MessageId,
            Date = message.Date.UtcDateTime,
            Bcc = message.Bcc.Select(x => x.ToString()).ToList(),
            Cc = message.Cc.Select(x => x.ToString()).ToList(),
            Body = message.TextBody,
            From = from,
            FromAddress = from?.Address,
            HtmlBody = message.HtmlBody,
            Uid = messageSummary.UniqueId.Id,
            FolderId = emailFolder.Id,
            OwnerId = emailFolder.OwnerId,
            Subject = message.Subject,
            To = message.To.Select(x => x.ToString()).ToList(),
            MimeReplyToId = message.InReplyTo,
            CsMd5 = md5,
            CsUid = csUid,
            WasSent = ResolveWasSent(emailFolder.Type, from?.Address, mailboxEmail),
            ReplyTo = message.ReplyTo.Count > 0
                ? string.Join(",", message.ReplyTo.Select(x => x.ToString()))
                : null,
            Size = messageSummary.Size.HasValue
                ? messageSummary.Size.Value
                : (long)((message.TextBody?.Length ?? 0) + (message.HtmlBody?.Length ?? 0)
                    + (message.Subject?.Length ?? 0) + message.To.Sum(x => x.ToString().Length))
        };

        // Calendar invitations are extracted only for messages in Inbox.
        MessageLinkedEventInvite? invite = AttachmentsHelper.ExtractAttachments(message, emailMessage,
            emailFolder.Type == EmailFolderType.Inbox);
        emailMessage.Important = IsImportantMessage(message, messageSummary);
        if (message.Headers[HeaderId.AutoSubmitted] == "auto-generated")
        {
            emailMessage.AutoSubmitted = AutoSubmittedType.AutoGenerated;
        }

        emailMessage.WasRead = WasReadMessage(message, messageSummary);
        // IsReturnReceiptTo is also set when the message carries the \Answered flag.
        if (message.Headers[HeaderId.ReturnReceiptTo] == fromAddressList.ToString(true))
        {
            emailMessage.IsReturnReceiptTo = true;
        }
        else if (messageSummary.Flags != null && messageSummary.Flags.Value.HasFlag(MessageFlags.Answered))
        {
            emailMessage.IsReturnReceiptTo = true;
        }

        if (message.Headers[HeaderId.DispositionNotificationTo] == fromAddressList.ToString(true))
        {
            emailMessage.IsDispositionNotificationTo = true;
        }

        if (message.Headers[HeaderId.AutoSubmitted] == "auto-replied")
        {
            emailMessage.AutoSubmitted = AutoSubmittedType.AutoReplied;
        }

        return (emailMessage, invite);
    }

    /// <summary>
    /// Claims a folder for this service instance by writing a cache entry that expires after
    /// _folderLockTimeout seconds (600). While any entry for the id exists, including the shorter
    /// quiet-period entry written on unlock, the claim fails and callers skip the folder. The cache
    /// is per instance, so the claim does not span processes.
    /// </summary>
    private bool TryLockFolder(long folderId)
    {
        lock (_folderLocks)
        {
            object? value;
            if (_folderLocks.TryGetValue(folderId, out value))
            {
                return false;
            }

            // The stored value is only a timestamp string. Only whether the key is present
            // matters, and the absolute expiry frees the folder even when UnlockFolder is never
            // reached.
            _folderLocks.Set(folderId, _clock.UtcNow.ToString("u"), _clock.UtcNow.AddSeconds(_folderLockTimeout));
            return true;
        }
    }

    /// <summary>
    /// Unlocking does not remove the entry. It replaces it with one that expires after
    /// _folderQuietTime seconds (30), so the same folder cannot be claimed again until that quiet
    /// period has passed.
    /// </summary>
    private void UnlockFolder(long folderId)
    {
        lock (_folderLocks)
        {
            _folderLocks.Set(folderId, _clock.UtcNow.ToString("u"), _clock.UtcNow.AddSeconds(_folderQuietTime));
        }
    }

    private static bool IsImportantMessage(MimeMessage message, IMessageSummary messageSummary)
    {
        if (message.Importance == MessageImportance.High
            || message.XPriority == XMessagePriority.Highest)
        {
            return true;
        }

        if (messageSummary.Flags != null && messageSummary.Flags.Value.HasFlag(MessageFlags.Flagged))
        {
            return true;
        }

        return false;
    }

    private static bool WasReadMessage(MimeMessage message, IMessageSummary messageSummary)
    {
        if (messageSummary.Flags != null && messageSummary.Flags.Value.HasFlag(MessageFlags.Seen))
        {
            return true;
        }

        // A message also counts as read when its See-Also header equals its formatted From list.
        if (message.Headers[HeaderId.SeeAlso] == message.From.ToString(true))
        {
            return true;
        }

        return false;
    }

    private static void AddMailBox(User user, MailboxAddress f, List<EmailMessageAddress> listAddress)
    {
        listAddress.Add(new EmailMessageAddress(f.Address)
        {
            Name = f.Name ?? user.Contact?.GetFullName()
        });
    }

    private void SaveEmailAttachmentEmb(User user, List<EmailMessage> emailMessages)
    {
        bool attachmentChanged = false;
        foreach (EmailMessage message in emailMessages)
        {
            if (message.Attachments != null)
            {
                foreach (EmailMessageAttachment attach in message.Attachments)
                {
                    if (attach.Stream != null)
                    {
                        if (!string.IsNullOrEmpty(attach.FileName) && attach.FileName.Length > 500)
                        {
                            _logger.LogWarning("Too long attachment.FileName: {FileName}", attach.FileName);
                        }

                        FileEntity file = new()
                        {
                            AccessModifier = 2,
                            Description = attach.FileName,
                            Name = attach.FileName,
                            Size = attach.Size,
                            OwnerId = user.Id,
                            MimeType = attach.MimeType
                        };

                        // The file is saved with SkipSaveLocalStorage. After saving, the stream is
                        // closed and set to null, so saving the same message again does not store
                        // the attachment a second time.
                        file = _fileService.Save(new SaveFileServiceRequest
                        {
                            SkipSaveLocalStorage = true,
                            Item = file,
                            Stream = attach.Stream,
                            User = user
                        });
                        attach.FileId = file.Id;
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation(
                                "Save attachment {EmailMessageUid};{EmailMessageFolderId};{FileEntityId};Size:{StreamLength};{StreamPosition};ExternalId:{FileEntityExternalId}",
                                message.Uid, message.FolderId, file.Id, attach.Stream.Length,
                                attach.Stream.Position, file.ExternalId);
                        }

                        attach.Stream.Dispose();
                        attach.Stream = null;
                        attachmentChanged = true;
                    }
                }
            }
        }

        // User metrics are recalculated once per call, and only when at least one attachment was
        // saved.
        if (attachmentChanged)
        {
            _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage
            {
                UserId = user.Id
            });
        }
    }

    private static string NormalizeBlockedSenderEmail(string? email)
    {
        return (email?.Trim()).ToLowerInvariantLocal();
    }

    private void LinkChildren(MimeMessage? message, EmailMessage mailMessage, User? user)
    {
        if (message == null)
        {
            return;
        }

        int referOfSize = message.References.Count;
        if (referOfSize <= 0)
        {
            return;
        }

        // The thread key list holds the non-blank References in order, followed by the message's
        // own Message-Id.
        List<string> mergeLinkedEmailsUids = new(referOfSize);
        foreach (string? reference in message.References)
        {
            if (!string.IsNullOrWhiteSpace(reference))
            {
                mergeLinkedEmailsUids.Add(reference);
            }
        }

        if (!string.IsNullOrWhiteSpace(message.MessageId))
        {
            mergeLinkedEmailsUids.Add(message.MessageId);
        }

        _emailMessageService.UpdateThreads(mailMessage, mergeLinkedEmailsUids, user!);
    }

    private List<EmailMessage>? RetrySave(EmailFolder folder, User? user,
        List<EmailMessage>? emailMessages)
    {
        _logger.LogError("Save error email message {UserId}; try to save one by one", user!.Id);
        List<EmailMessage> saved = [];
        foreach (EmailMessage emailMessage in emailMessages!)
        {
            try
            {
                _emailMessageService.SaveMessages(new PersistEmailMessageRequest
                {
                    Items = [emailMessage],
                    Source = nameof(RetrySave),
                    NeedIndexing = true
                });
                saved.Add(emailMessage);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Save error email message user:{UserId}; folder:{FolderName}; ExternalId:{EmailMessageUid}",
                    user.Id, folder.Name, emailMessage.Uid);
            }
        }

        return saved;
    }

    #endregion save messages

    /// <summary>
    /// Disposing this service also disposes the bus it was given.
    /// </summary>
    public void Dispose()
    {
        _folderLocks?.Dispose();
        _singleRmqBus?.Dispose();
    }
}
