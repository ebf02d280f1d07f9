/*
 * Deletes and moves stored email messages, keeping attachment files, previews, thread flags,
 * folder counters and the in-memory folder cache in step with each change. Moves enter through
 * MoveMessage, which loads messages by external id, runs the move and then recalculates counters
 * for both folders. Outbox sources are appended as new MIME messages to the IMAP target, Scheduled
 * sources go to Trash only, and other sources are moved either locally or through IMAP. Success
 * paths end by clearing _cacheFolderMessages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Common.Consts;
using Storage.Server.Dal.Emails;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Files;
using MailEntities = Storage.Server.Dal.Emails.Entities;
using MimeKit;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Emails
{
    public sealed partial class EmailService : IEmailService
    {
        /// <summary>
        /// Returns true only when the folder held at least one message and DeleteMessages ran for
        /// them; an empty folder returns false and touches nothing.
        /// </summary>
        private bool DeleteByFolder(long folderId, User user)
        {
            var messages = _emailMessageRepository.Get(new GetEmailMessageRequest { FolderIds = [folderId] });
            if (messages.FastAny())
            {
                DeleteMessages(messages, user);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes attachment files, previews and attachment rows for the whole batch first, then
        /// each message row. Thread flags are rebuilt as messages go, and counters are recalculated
        /// once at the end. If a message's folder can't be resolved, the ApiException stops the
        /// loop after attachments and earlier messages are already gone.
        /// </summary>
        private void DeleteMessages(List<EmailMessage> messages, User user)
        {
            var messageIds = messages.Select(x => x.Id).ToList();

            var attachments = _emailMessageRepository.GetEmailMessageAttachments(messageIds);

            // Both the attachment file and its preview file are collected, so one attachment can
            // add up to two ids to the delete list.
            var fileIds = attachments.Where(s => s.FileId.HasValue).Select(x => x.FileId!.Value).ToList();
            fileIds.AddRange(attachments.Where(s => s.PreviewFileId.HasValue).Select(x => x.PreviewFileId!.Value));

            if (fileIds.FastAny())
            {
                _fileService.Delete(fileIds, true, null);
            }

            var attachmentIds = attachments.Select(a => a.Id).ToList();
            // Preview rows are keyed by attachment id with the EmailAttachment entity type, not by
            // message id.
            _filePreviewRepository.Delete(attachmentIds, EntityTypes.EmailAttachment, null);
            _emailMessageRepository.DeleteAttachments(messageIds);

            foreach (var message in messages)
            {
                var emailFolder = _emailFolderService.GetEmailFolder(message.FolderId, user) ??
                                  throw new ApiException(ApiStatusCode.Validation, "Email folder can not be null");

                _emailMessageRepository.Delete(message.Id);
                // Records the deleted message against the mailbox, presumably so a later sync does
                // not bring it back; WasSent is stored with it.
                _emailMessageRepository.SaveDeleted(message.MessageId, emailFolder.UserEmailId, message.WasSent);

                // The auto-action key is the MD5 of message id and date joined by an underscore,
                // e.g. id 42 gives "42_" followed by the date's string form. It must match the way
                // auto actions were keyed when created.
                var truncatedDate = $"{message.Id}_{message.Date}";
                var hash = truncatedDate.ComputeMd5String();
                _emailMessageAutoActionsRepository.Delete([hash], emailFolder.UserEmailId);
                if (string.IsNullOrWhiteSpace(message.ThreadId))
                {
                    continue;
                }

                // The thread is read again after this message's delete, so the recomputed flags
                // describe the messages that are left.
                var messagesThread = _emailMessageRepository.GetThread(emailFolder.UserEmailId, message.ThreadId);
                if (messagesThread.FastAny())
                {
                    var hasAttachments = messagesThread.Any(x => x.HasAttachments);
                    // With one message left in the thread HasChildren becomes false; with two or
                    // more it stays true. HasThreadAttachments is true if any remaining message
                    // has attachments.
                    var hasChildren = messagesThread.Count > 1;
                    foreach (var msg in messagesThread)
                    {
                        msg.HasThreadAttachments = hasAttachments;
                        msg.HasChildren = hasChildren;
                    }

                    // Saved with NeedIndexing false because only the thread flags changed, not
                    // message content.
                    _emailMessageService.SaveMessages(new PersistEmailMessageRequest
                    {
                        Items = messagesThread, Source = "DeleteMessages", NeedIndexing = false
                    });
                }
            }
            // Counters are recalculated once per distinct folder instead of once per message.
            var distinctFolderIds = messages.Where(x => x != null).Select(x => x.FolderId).Distinct().ToArray();
            SafeRecalcCounters(distinctFolderIds);

            ClearCache();
        }

        private void ClearCache()
        {
            // Drops the whole folder-message cache, not just the entries for the folders touched.
            _cacheFolderMessages.Clear();
        }

        /// <summary>
        /// Swallows and logs any failure, so a counter error never undoes or fails a delete or move
        /// that has already been committed.
        /// </summary>
        private void SafeRecalcCounters(params long[] folderIds)
        {
            try
            {
                _emailMessageRepository.RecalcFolderCounters(folderIds);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RecalcFolderCounters failed");
            }
        }

        /// <summary>
        /// Counters for both folders are recalculated even when the move returns false or finds no
        /// messages.
        /// </summary>
        public bool MoveMessage(long fromId, long toId, List<long> externalIds, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var messages = _emailMessageRepository.GetByExternalId(fromId, externalIds);
            var res = MoveMessages(fromId, toId, user, messages);
            SafeRecalcCounters(fromId, toId);
            return res;
        }

        /// <summary>
        /// Returns true when at least one message was moved. An empty list returns false before any
        /// folder lookup or IMAP connection.
        /// </summary>
        private bool MoveMessages(long fromId, long toId, User user, List<EmailMessage> messages)
        {
            if (!messages.FastAny())
            {
                return false;
            }

            var folderFrom = _emailFolderService.GetFolder(fromId, user, AccessType.Write);
            // Outbox messages are not moved on the server; each one is built as a MIME message and
            // appended to the target IMAP folder.
            if (folderFrom.Type == EmailFolderType.Outbox)
            {
                var moveToFolder = _emailFolderService.GetFolder(toId, user, AccessType.Write);
                var userEmailFor = _emailFolderService.GetUserEmail(user, moveToFolder);

                using var client = _imapServiceProvider.GetClient(userEmailFor);
                var imapFolderTo = _emailFolderService.GetImapFolder(user, moveToFolder, client);
                if (imapFolderTo == null)
                {
                    return false;
                }

                // The target folder has to be opened ReadWrite before Append can add messages to
                // it.
                imapFolderTo.Open(MailKit.FolderAccess.ReadWrite);

                foreach (var message in messages)
                {
                    var mimeMessage = _mimeMessageBuilder.ToMimeMessage(message, user);
                    // Appended with the Seen flag so the copied message does not show as unread in
                    // the target folder.
                    var uniqueId = imapFolderTo.Append(
                        MimeKit.FormatOptions.Default,
                        mimeMessage,
                        MailKit.MessageFlags.Seen);

                    // The UID returned by the server replaces the local one, so later IMAP
                    // operations refer to the appended copy.
                    message.Uid = uniqueId!.Value.Id;
                    message.FolderId = toId;
                    message.FolderVersion = moveToFolder.Version;
                }

                // Only Uid and FolderId are persisted, as selected by the flags argument;
                // FolderVersion is set on the in-memory objects only.
                _emailMessageRepository.SaveData(messages
                    .Select(x => new MailEntities.EmailMessageData
                    {
                        Id = x.Id,
                        Uid = x.Uid,
                        FolderId = x.FolderId
                    })
                    .ToList(),
                    MailEntities.EmailMessageDataItems.Uid | MailEntities.EmailMessageDataItems.FolderId,
                    null);

                return true;
            }

            // Both checks are made on the source folder before the move, so later steps know
            // whether the batch is leaving Spam or a snoozed folder.
            var isSpamFolder = _emailFolderService.IsSpamFolder(folderFrom);
            var isSnoozedFolder = _emailFolderService.IsSnoozedFolder(folderFrom);

            var folderTo = _emailFolderService.GetFolder(toId, user, AccessType.Write);
            if (folderTo == null)
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning("Не найденa целевая папка {ToId} при перемещении писем из папки {FromId}", toId, fromId);
                }
                return false;
            }

            // Starts from a copy so that adding children and thread members does not change the
            // caller's list, which later steps still use for root ids and logging.
            var allMessages = new List<EmailMessage>(messages);

            var messageIds = messages.Select(x => x.Id).ToList();
            // Child messages of the selected ones are moved with them.
            var children = _emailMessageRepository.GetChildren(messageIds, user.Id);
            if (children.FastAny())
            {
                allMessages.AddRange(children);
            }

            // Thread expansion is on by default and is turned off only by the settings of a shared
            // mailbox found for the user.
            var showThreads = true;
            var sharedEmails = _userEmailService.GetSharedEmails(user);
            // Prefers the shared mailbox whose address equals the user's email, else the first
            // one; with none, the default of true stands.
            var userEmailInfo = sharedEmails.FirstOrDefault(x => x.Email == user.Email) ?? sharedEmails.FirstOrDefault();
            if (userEmailInfo != null)
            {
                var settings = _emailFolderService.GetSettings(user, userEmailInfo.Id);
                showThreads = settings.Struct.ShowThreads;
            }
            
            if (showThreads)
            {
                var threadsIds = new List<string>();
                var movedMessageIds = new HashSet<long>();

                foreach (var message in messages)
                {
                    if (string.IsNullOrWhiteSpace(message.ThreadId))
                    {
                        continue;
                    }

                    // Only messages with a non-blank ThreadId start a thread lookup, and only
                    // those ids go into movedMessageIds.
                    threadsIds.Add(message.ThreadId);
                    movedMessageIds.Add(message.Id);
                }

                // Thread members are searched only in the source folder, so parts of a thread in
                // other folders stay where they are.
                var threadMessages = _emailMessageRepository
                    .GetThreads([fromId], threadsIds);

                foreach (var message in threadMessages)
                {
                    // Skips the selected messages themselves, which are already in allMessages
                    // from the start.
                    if (!movedMessageIds.Contains(message.Id))
                    {
                        allMessages.Add(message);
                    }
                }
            }

            var foldersById = new Dictionary<long, EmailFolder>
            {
                [folderFrom.Id] = folderFrom,
                [folderTo.Id] = folderTo
            };

            var groupedItems = new Dictionary<long, List<EmailMessage>>();

            // Root ids are taken as the parent id, or the message's own id when it has no parent.
            // They are collected only when the source is Spam and feed the IsDeleted reset after
            // the loop.
            var snoozeRootIds = isSpamFolder
                ? messages.Select(x => x.ParentId ?? x.Id).Distinct().ToArray()
                : [];


            // Only messages still recorded in the source folder are moved, and all of them go into
            // the single list keyed by the target folder id.
            foreach (var item in allMessages)
            {
                if (item.FolderId != folderFrom.Id)
                {
                    continue;
                }

                if (!groupedItems.TryGetValue(folderTo.Id, out var target))
                {
                    target = [];
                    groupedItems[folderTo.Id] = target;
                }
                target.Add(item);
            }

            // No message is still in the source folder. For Scheduled sources this may mean they
            // were already moved out before this call.
            if (groupedItems.Count == 0)
            {
                if (folderFrom.Type == EmailFolderType.Scheduled)
                {
                    if (folderTo.Type == EmailFolderType.Trash)
                    {
                        // Recovery takes only messages that now sit in a Draft folder of the same
                        // mailbox and moves them to Trash as if they were still scheduled.
                        var recoveryTrashMessages = GetScheduledTrashRecoveryMessages(messages, folderFrom, user);
                        if (recoveryTrashMessages.FastAny())
                        {
                            _logger.LogWarning(
                                "MoveMessage восстанавливает перемещение Scheduled -> Trash после предварительного переноса письма в Draft. " +
                                "UserId={UserId}; FromFolderId={FromFolderId}; ToFolderId={ToFolderId}; MessageIds={MessageIds}",
                                user.Id,
                                folderFrom.Id,
                                folderTo.Id,
                                string.Join(",", recoveryTrashMessages.Select(x => x.Id)));

                            return MoveScheduledMessagesToTrash(folderFrom, folderTo, user, recoveryTrashMessages);
                        }
                    }

                    _logger.LogWarning(
                        "Для Scheduled не найдено писем, принадлежащих исходной папке. " +
                        "UserId={UserId}; FromFolderId={FromFolderId}; ToFolderId={ToFolderId}; " +
                        "MessageIds={MessageIds}; ActualFolderIds={ActualFolderIds}",
                        user.Id,
                        folderFrom.Id,
                        folderTo.Id,
                        string.Join(",", messages.Select(x => x.Id)),
                        string.Join(",", messages.Select(x => x.FolderId).Distinct()));
                }

                return false;
            }

            // Scheduled messages never go through the normal IMAP or local move;
            // MoveScheduledMessagesToTrash handles them and returns false for any target that is
            // not Trash.
            if (folderFrom.Type == EmailFolderType.Scheduled)
            {
                if (!groupedItems.TryGetValue(folderTo.Id, out var moveMessages))
                {
                    _logger.LogWarning(
                        "Не найден набор писем для перемещения из Scheduled. UserId={UserId}; FromFolderId={FromFolderId}; ToFolderId={ToFolderId}",
                        user.Id,
                        folderFrom.Id,
                        folderTo.Id);

                    return false;
                }

                return MoveScheduledMessagesToTrash(folderFrom, folderTo, user, moveMessages);
            }

            var any = false;
            foreach (var item in groupedItems)
            {
                // Resolves the EmailFolder for the group key, using folderTo directly when the key
                // is the target id.
                var targetFolderId = item.Key == folderTo.Id ? folderTo : foldersById[item.Key];
                var messageBatch = item.Value;
                // Snooze data is dropped only when the batch leaves a snoozed folder for one that
                // is not snoozed.
                var needsClearSnooze = isSnoozedFolder && !_emailFolderService.IsSnoozedFolder(targetFolderId);

                var usedLocalMove = IsLocalOnlyMove(folderFrom, targetFolderId, messageBatch);

                // Both paths return a count of moved messages; the follow-up steps run only when
                // that count is above zero.
                var moved = usedLocalMove
                    ? MoveMessageLocal(targetFolderId, messageBatch)
                    : _emailFolderService.Execute(
                        (imapFolderFrom, imapFolderTo) =>
                        {
                            // Both IMAP folders are opened ReadWrite, target first, before
                            // MoveMessageInternal runs against them.
                            imapFolderTo.Open(MailKit.FolderAccess.ReadWrite);
                            imapFolderFrom.Open(MailKit.FolderAccess.ReadWrite);
                            return MoveMessageInternal(targetFolderId.Id, messageBatch, imapFolderFrom, imapFolderTo);
                        },
                        user,
                        folderFrom,
                        targetFolderId);

                if (moved > 0)
                {
                    // Moving from Spam to Inbox clears IsDeleted on the in-memory messages of the
                    // batch.
                    if (isSpamFolder && targetFolderId.Type == EmailFolderType.Inbox)
                    {
                        foreach (var message in messageBatch)
                        {
                            message.IsDeleted = false;
                        }
                    }

                    if (needsClearSnooze)
                    {
                        foreach (var message in messageBatch)
                        {
                            // Snooze rows are deleted one message at a time.
                            _emailMessageSnoozeRepository.DeleteSnooze(message.Id);
                        }
                    }

                    any = true;
                }
            }

            // При перемещении уходим из Spam — восстанавливаем IsDeleted значение для корней и потомков.
            if (any && isSpamFolder && snoozeRootIds.Length > 0)
            {
                _emailMessageRepository.ClearIsDeletedForRootsAndChildren(folderFrom.OwnerId, snoozeRootIds);
            }

            // Reached whether or not anything moved, so the cache is cleared even when the call
            // returns false here.
            ClearCache();

            return any;
        }

        /// <summary>
        /// Accepts only a Trash target in the same mailbox as the source. On success the messages
        /// are reloaded, placed in Trash over IMAP or locally, and the new folder and UID are
        /// saved.
        /// </summary>
        private bool MoveScheduledMessagesToTrash(
            EmailFolder from,
            EmailFolder targetFolder,
            User user,
            List<EmailMessage> messages)
        {
            if (!messages.FastAny())
            {
                return false;
            }

            if (targetFolder.Type != EmailFolderType.Trash)
            {
                _logger.LogWarning(
                    "Перемещение запланированных писем поддержано только в корзину. " +
                    "UserId={UserId}; FromFolderId={FromFolderId}; ToFolderId={ToFolderId}; TargetType={TargetType}",
                    user.Id,
                    from.Id,
                    targetFolder.Id,
                    targetFolder.Type);

                return false;
            }

            // Scheduled messages may not cross mailboxes, so a Trash folder of another mailbox is
            // refused.
            if (from.UserEmailId != targetFolder.UserEmailId)
            {
                _logger.LogWarning(
                    "Нельзя переместить запланированные письма между разными почтовыми ящиками. " +
                    "UserId={UserId}; FromFolderId={FromFolderId}; ToFolderId={ToFolderId}; " +
                    "FromUserEmailId={FromUserEmailId}; ToUserEmailId={ToUserEmailId}",
                    user.Id,
                    from.Id,
                    targetFolder.Id,
                    from.UserEmailId,
                    targetFolder.UserEmailId);

                return false;
            }

            // Messages are reloaded from storage with their attachments, presumably so the append
            // can build full MIME content.
            var moveMessages = LoadMessagesForScheduledMove(messages);
            // Counts distinct ids, since the input may list one message twice. For example, ids 5,
            // 5 and 7 expect two loaded messages; any other count aborts the move.
            var expectedMessages = messages.Select(x => x.Id).Distinct().Count();
            if (moveMessages.Count != expectedMessages)
            {
                _logger.LogWarning(
                    "Не удалось загрузить полный набор запланированных писем для перемещения. " +
                    "UserId={UserId}; ExpectedCount={ExpectedCount}; ActualCount={ActualCount}",
                    user.Id,
                    expectedMessages,
                    moveMessages.Count);

                return false;
            }

            // A Trash folder with a path is backed by IMAP and gets the messages appended; a
            // folder without one only gets local UIDs.
            var targetFromImap = !string.IsNullOrWhiteSpace(targetFolder.Path);
            if (targetFromImap)
            {
                if (!TryAppendScheduledMessagesToImapTrash(targetFolder, user, moveMessages))
                {
                    return false;
                }
            }
            else
            {
                foreach (var moveMessage in moveMessages)
                {
                    moveMessage.Uid = GetLocalUid(moveMessage);
                }
            }

            // Persisting comes after the IMAP append, so a save failure would leave copies on the
            // server unless they are removed below.
            try
            {
                SaveScheduledMoveToTrashData(targetFolder.Id, moveMessages);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Ошибка фиксации перемещения запланированных писем в корзину. UserId={UserId}; FromFolderId={FromFolderId}; ToFolderId={ToFolderId}",
                    user.Id,
                    from.Id,
                    targetFolder.Id);

                // Only messages that received a positive UID from the append are removed from the
                // IMAP Trash folder.
                if (targetFromImap)
                {
                    var appendedUids = moveMessages.Where(x => x.Uid > 0).Select(x => x.Uid).ToList();
                    RemoveAppendedMessagesFromImapFolder(targetFolder, user, appendedUids);
                }

                // Failure paths return without clearing the cache.
                return false;
            }

            ClearCache();

            return true;
        }

        /// <summary>
        /// Filters for messages that now sit in a Draft folder of the same mailbox as the Scheduled
        /// source; every other message is logged and left out.
        /// </summary>
        private List<EmailMessage> GetScheduledTrashRecoveryMessages(
            List<EmailMessage> messages,
            EmailFolder from,
            User user)
        {
            var recoveryMessages = new List<EmailMessage>();

            foreach (var message in messages)
            {
                // Each message's current folder is loaded separately, one lookup per message.
                var currentFolder = _emailFolderService.GetFolder(message.FolderId, user, AccessType.Write);
                if (currentFolder.UserEmailId != from.UserEmailId || currentFolder.Type != EmailFolderType.Draft)
                {
                    _logger.LogWarning(
                        "Письмо не подходит для восстановления Scheduled -> Trash. " +
                        "UserId={UserId}; MessageId={MessageId}; FromFolderId={FromFolderId}; CurrentFolderId={CurrentFolderId}; " +
                        "CurrentFolderType={CurrentFolderType}; FromUserEmailId={FromUserEmailId}; CurrentUserEmailId={CurrentUserEmailId}",
                        user.Id,
                        message.Id,
                        from.Id,
                        currentFolder.Id,
                        currentFolder.Type,
                        from.UserEmailId,
                        currentFolder.UserEmailId);

                    continue;
                }

                recoveryMessages.Add(message);
            }

            return recoveryMessages;
        }

        private void SaveScheduledMoveToTrashData(long targetFolderId, List<EmailMessage> moveMessages)
        {
            foreach (var moveMessage in moveMessages)
            {
                // FolderId is changed on the in-memory objects before the repository call, so
                // after a failed save they still carry the target folder id.
                moveMessage.FolderId = targetFolderId;
            }

            _emailMessageRepository.MoveScheduledMessagesToTrash(moveMessages.Select(x => new MailEntities.EmailMessageData
            {
                Id = x.Id,
                FolderId = x.FolderId,
                Uid = x.Uid
            }).ToList());
        }

        /// <summary>
        /// Reloads each distinct message by id and attaches its attachment list. Messages with no
        /// attachment rows keep whatever Attachments value GetByIds gave them.
        /// </summary>
        private List<EmailMessage> LoadMessagesForScheduledMove(List<EmailMessage> messages)
        {
            var messageIds = messages
                .Select(x => x.Id)
                .Distinct()
                .ToList();

            var loadedMessages = _emailMessageRepository.GetByIds(messageIds);
            // Attachments for all messages are fetched in one query and grouped by MessageId,
            // avoiding one query per message.
            var attachments = _emailMessageRepository.GetEmailMessageAttachments(messageIds)
                .GroupBy(x => x.MessageId)
                .ToDictionary(x => x.Key, x => x.ToList());

            foreach (var message in loadedMessages)
            {
                if (attachments.TryGetValue(message.Id, out var messageAttachments))
                {
                    message.Attachments = messageAttachments;
                }
            }

            return loadedMessages;
        }
    }
}
