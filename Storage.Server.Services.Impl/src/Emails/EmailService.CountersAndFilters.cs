/*
 * Maps failed outgoing send items to error-folder rows, computes folder counters across a user's
 * shared mailboxes, resolves message ids for a search, and applies mail filters to a folder. A
 * filter run starts in RunFilter, which loads the folder's messages and the auto-actions already
 * stored for them, then hands off to CheckConditions. CheckConditions keeps messages that sit in
 * that folder and match, sends copies and auto-replies, and records each send as a
 * hash/action/recipient entry so that no send repeats. It then sets IMAP flags, moves messages and
 * persists the changes. The list of auto-actions passed in is both read and appended to during one
 * run, so later sends in the same run see earlier ones.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Bsa.Search.Core;
using FileStorage.Contracts.DataContracts.FileStorage.Requests;
using MailKit;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Text;
using MimeKit.Utils;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Impl.Contacts;
using Counters = Storage.Server.Dal.Entities.Counters;
using Storage.Server.Services.Emails.Entities;
using Task = System.Threading.Tasks.Task;

namespace Storage.Server.Services.Impl.Emails
{
    public sealed partial class EmailService : IEmailService
    {
        /// <summary>
        /// Builds an error-folder row from a send item. A missing EmailMessageId becomes 0, and the
        /// row can be edited only when that id is positive. The error text is the SMTP error unless
        /// it is null or whitespace, in which case the IMAP error is used. For example, SMTP "  "
        /// with IMAP "timeout" gives "timeout". Subject, From and To come from the raw MIME
        /// message; if it cannot be parsed they keep their defaults and To stays empty.
        /// </summary>
        private static ErrorsFolderItemDto MapErrorsFolderItem(
            EmailMessageSendItem item,
            UserEmail? userEmail)
        {
            ArgumentNullException.ThrowIfNull(item);

            var result = new ErrorsFolderItemDto
            {
                SendItemId = item.Id,
                EmailMessageId = item.EmailMessageId ?? 0,
                CreatedAt = item.Timestamp,
                LastSmtpAttemptAt = NormalizeTimestamp(item.SmtpStatusTimestamp),
                SmtpHost = userEmail?.EmailServer?.SmtpServer,
                SmtpLogin = GetSmtpLogin(userEmail),
                SmtpError = item.LastSmtpError,
                ImapError = item.LastImapError,
                ErrorText =
                    !string.IsNullOrWhiteSpace(item.LastSmtpError)
                        ? item.LastSmtpError
                        : item.LastImapError,
                CanEdit = item.EmailMessageId.HasValue && item.EmailMessageId.Value > 0,
                To = []
            };

            // A null summary means the message was empty or failed to parse, so the header fields
            // are left unset.
            var mimeSummary = TryParseMimeSummary(item.Message);
            if (mimeSummary != null)
            {
                result.Subject = mimeSummary.Subject;
                result.From = mimeSummary.From;
                result.To = mimeSummary.To ?? [];
            }

            return result;
        }

        /// <summary>
        /// Prefers the configured login and falls back to the mailbox address when the login is
        /// null or whitespace. A null account yields null.
        /// </summary>
        private static string? GetSmtpLogin(UserEmail? userEmail)
        {
            if (userEmail == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(userEmail.Login))
            {
                return userEmail.Login;
            }

            return userEmail.Email;
        }

        /// <summary>
        /// An unset DateTime (its default, minimum value) means no SMTP attempt was recorded, so it
        /// is reported as null rather than as a real time.
        /// </summary>
        private static DateTime? NormalizeTimestamp(DateTime timestamp)
        {
            if (timestamp == default)
            {
                return null;
            }

            return timestamp;
        }

        /// <summary>
        /// Returns null for a blank message or for any exception during parsing. Parse failures are
        /// therefore silent and never reach the caller.
        /// </summary>
        private static MimeSummary? TryParseMimeSummary(string? rawMessage)
        {
            if (string.IsNullOrWhiteSpace(rawMessage))
            {
                return null;
            }

            try
            {
                // Latin-1 maps each character up to U+00FF to a single byte of the same value,
                // which turns the stored text back into bytes for MimeKit to parse.
                using var ms = new MemoryStream(Encoding.Latin1.GetBytes(rawMessage));
                var mime = MimeMessage.Load(ms);
                return new MimeSummary
                {
                    Subject = mime.Subject,
                    From = mime.From.ToString(),
                    To = mime.To.Select(x => x.ToString()).ToList()
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gathers the folders of every mailbox shared with the user and notes which mailboxes have
        /// thread view on. No mailboxes, or all of them threaded, means a single counter query over
        /// all folders. A mix queries each mailbox separately with its own flag and concatenates
        /// the results. For example, three mailboxes with two threaded give three queries.
        /// </summary>
        public List<Counters> GetCounters(GetEmailMessageRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var showThreadsIds = new HashSet<long>();
            var groupCountersByEmail = new Dictionary<long, List<EmailFolder>>();
            var all = new List<EmailFolder>();
            var user = request.User;
            foreach (var email in _userEmailService.GetSharedEmails(user))
            {
                var settings = _emailFolderService.GetSettings(user, email.Id);
                // The property pattern needs non-null settings, a non-null Struct and ShowThreads
                // set to true; any other case counts as not threaded.
                if (settings is { Struct.ShowThreads: true })
                {
                    showThreadsIds.Add(email.Id);
                }

                var counterTypes = _emailFolderRepository.GetByEmailId(email.Id);

                all.AddRange(counterTypes);
                groupCountersByEmail[email.Id] = counterTypes;
            }

            // With no mailboxes the repository is still asked, with empty id lists and threads
            // off.
            if (groupCountersByEmail.Count == 0)
            {
                return GetsCounters(all, false);
            }

            // When the two counts are equal, every mailbox has thread view on, so one combined
            // query with threads on gives the same split as querying each one.
            if (groupCountersByEmail.Count == showThreadsIds.Count)
            {
                return GetsCounters(all, true);
            }

            var result = new List<Counters>();

            foreach (var pair in groupCountersByEmail)
            {
                var showThreads = showThreadsIds.Contains(pair.Key);
                result.AddRange(GetsCounters(pair.Value, showThreads));
            }

            return result;
        }
        /// <summary>
        /// Splits folders for the counter query. Drafts are left out entirely, Send folders go in
        /// the outbox ids and every other type goes in OtherIds. The repository computes the
        /// counters.
        /// </summary>
        private List<Counters> GetsCounters(List<EmailFolder> folders, bool showThreads)
        {
            var outboxIds = new List<EmailFolder>();
            var otherIds = new List<EmailFolder>();

            foreach (var folder in folders)
            {
                switch (folder.Type)
                {
                    case EmailFolderType.Drafts:
                        // This continue moves on to the next folder, so drafts never reach either
                        // list.
                        continue;
                    case EmailFolderType.Send:
                        outboxIds.Add(folder);
                        break;
                    default:
                        otherIds.Add(folder);
                        break;
                }
            }

            var counterRequest = new GetCounterRequest
            {
                OutboxIds = outboxIds.Select(x => x.Id).ToList(),
                OtherIds = otherIds.Select(x => x.Id).ToList(),
                ShowThreads = showThreads
            };

            return _emailMessageRepository.GetsCounters(counterRequest);
        }

        /// <summary>
        /// With no search context this returns the repository's ids for the request. With a
        /// context, the search service's ids are returned alone unless From or To is filled. In
        /// that case they are unioned with the repository ids, or replaced by them when the search
        /// found nothing. Any exception from either source is logged and the repository ids are
        /// returned.
        /// </summary>
        private List<long> SearchMessages(GetEmailMessageRequest request)
        {
            var context = request.SearchContext;
            var near = context != null
                       && (!string.IsNullOrWhiteSpace(context.From)
                           || !string.IsNullOrWhiteSpace(context.To));
            try
            {
                if (context != null)
                {
                    var searchIds = _searchEmailService.Search(context) ?? [];
                    if (near)
                    {
                        if (searchIds.FastAny())
                        {
                            var ids = _emailMessageRepository.GetIds(request);
                            // Union already removes duplicates; Distinct runs over the merged list
                            // again.
                            return searchIds.Union(ids).Distinct().ToList();
                        }

                        return _emailMessageRepository.GetIds(request);
                    }

                    // This can be an empty list when the search finds nothing and neither From nor
                    // To is set.
                    return searchIds;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
            }

            return _emailMessageRepository.GetIds(request);
        }
        #region Filters

        /// <summary>
        /// Throws NotFound when the folder is not available to the user. Filter validation runs
        /// before any messages are loaded. Messages are looked up by the keys of the folder's
        /// external-id map, and an empty result ends the run.
        /// </summary>
        public void RunFilter(long folderId, EmailSettingsFilter filter, Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(filter);

            var folder = _emailFolderService.GetFolder(folderId, user);
            if (folder == null)
            {
                throw new ApiException(ApiStatusCode.NotFound,
                    $"Email folder not found {folderId} for user {user.Id}");
            }

            ValidateFilterFolder(filter, folder.UserEmailId, user);

            var uidDictionary = _emailMessageRepository.GetExternalIds(folderId);
            var messages = _emailMessageRepository.GetByExternalId(folderId, uidDictionary.Keys.ToList());
            if (!messages.FastAny())
            {
                return;
            }

            // The key is the MD5 of "id_date". CheckConditions builds the same key, so the formats
            // must stay identical or stored auto-actions will not be found and sends will repeat.
            var messageHashList = messages.Select(s => ($"{s.Id}_{s.Date}".ComputeMd5String(), s)).ToList();
            var existActionsList = _emailMessageAutoActionsRepository.Get(
                messageHashList.Select(h => h.Item1).ToList<string>(),
                folder.UserEmailId);
            // The list of existing actions is appended to inside CheckConditions.
            CheckConditions(existActionsList, folder, filter, user, messages);
        }

        /// <summary>
        /// Requires a non-null filter, message list, user and folder. The sendAutoActions list is
        /// the dedupe record and gains every action sent in this call. New actions are saved before
        /// the IMAP flag and move steps, so they stay recorded even if a later step throws.
        /// </summary>
        public void CheckConditions(List<EmailMessageAutoActions> sendAutoActions, EmailFolder folder,
            EmailSettingsFilter filter, Storage.Server.Contracts.Models.User user, List<EmailMessage> messages)
        {
            ArgumentNullException.ThrowIfNull(filter);
            ArgumentNullException.ThrowIfNull(messages);
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(folder);

            var folderId = folder.Id;
            // An invalid filter still runs when HasExecutableActionWithoutMove allows it. A move
            // is still blocked later, because allowImapTargetActions requires IsValid.
            if (!filter.IsValid && !HasExecutableActionWithoutMove(filter.Action))
            {
                _logger.LogError("User {UserId} has invalid filter {SerializeObject}", user.Id,
                    JsonConvert.SerializeObject(filter));
                return;
            }

            var allMatch = new List<EmailMessage>();
            var addedActions = new List<EmailMessageAutoActions>();

            foreach (var item in messages)
            {
                // Only messages stored in this exact folder can match, whatever else the list
                // holds.
                var isSameFolder = item.FolderId == folderId;
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("CheckConditions isSameFolder:{IsSameFolder};actionType:{EmailFilterAction}",
                        isSameFolder, filter.Action?.Type);
                }

                if (isSameFolder && IsMatch(item, filter, user))
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation(
                            "Email message match to filter:{FilterName};actionType: {EmailFilterAction}  uid:{EmailMessageUid};folderId:{EmailMessageFolderId};id:{EmailMessageId}",
                            filter.Name,
                            filter.Action?.Type, item.Uid, item.FolderId, item.Id);
                    }

                    allMatch.Add(item);
                }
            }

            var save = false;
            if (allMatch.FastAny())
            {
                var action = filter.Action;
                // The target is the explicit MoveToFolderId, or the account's Deleted folder for a
                // Remove-type action that has no target and no Remove flag.
                var targetFolderId = GetFilterTargetFolderId(action, folder.UserEmailId);
                var imapTargetFolderRights = targetFolderId.HasValue
                    ? _emailFolderService.GetFolderWithRights(targetFolderId.Value, user, AccessType.None)
                    : null;
                // A move happens only with a target id, a valid filter and a target that
                // IsForbiddenFilterTarget does not reject.
                var allowImapTargetActions = targetFolderId.HasValue
                                             && filter.IsValid
                                             && !IsForbiddenFilterTarget(imapTargetFolderRights);
                // The auto-reply is dropped only when the move is allowed and the target is Spam,
                // Reviews or Deleted. If no move happens, the reply is kept whatever the target
                // folder is.
                var autoReply = allowImapTargetActions
                                && IsAutoReplySuppressedTarget(imapTargetFolderRights)
                    ? null
                    : action.AutoReply;

                // For each copy recipient, only matched messages without a stored AnyoneSent entry
                // for that recipient are sent. The new entries go into sendAutoActions so later
                // checks see them, and into addedActions for saving.
                if (action.SendCopyToEmails.FastAny())
                {
                    var toAnyoneHashList = allMatch
                        .Select(s => ($"{s.Id}_{s.Date}".ComputeMd5String(), s))
                        .ToList();

                    foreach (var toSend in action.SendCopyToEmails)
                    {
                        var notSentMessages = GetNotSentMessages(
                            sendAutoActions,
                            toSend,
                            toAnyoneHashList,
                            EmailFilterAction.AnyoneSent);

                        if (notSentMessages.FastAny())
                        {
                            var messagesCopy = notSentMessages.Select(m => m.Item2).ToList();
                            // The send is made once per recipient, with a one-element recipient
                            // list.
                            SendCopyReply(folder.UserEmailId, user, messagesCopy, [toSend]);
                            var localActions = notSentMessages.Select(m => new EmailMessageAutoActions
                            {
                                HashCode = m.Item1,
                                ActionType = EmailFilterAction.AnyoneSent,
                                UserEmailId = folder.UserEmailId,
                                ToSend = toSend.Trim().ToLowerInvariantLocal()
                            });
                            sendAutoActions.AddRange(localActions);
                            addedActions.AddRange(localActions);
                        }
                    }
                }

                if (autoReply != null)
                {
                    foreach (var message in allMatch)
                    {
                        // Only messages marked as not auto-submitted get a reply.
                        if (message.AutoSubmitted != AutoSubmittedType.No)
                        {
                            continue;
                        }

                        var autoReplyAddresses = new Dictionary<string, string>();
                        if (!string.IsNullOrEmpty(message.ReplyTo))
                        {
                            // Each comma-separated Reply-To part is used as given, untrimmed. A
                            // repeated part is kept only once.
                            foreach (var singleReplyToItem in message.ReplyTo.Split(",").ToList())
                            {
                                autoReplyAddresses.TryAdd(singleReplyToItem, singleReplyToItem);
                            }
                        }
                        else
                        {
                            // Without Reply-To, the key is the bare From address and the value is
                            // the full From text passed on to SendAutoReply.
                            autoReplyAddresses.Add(message.From.Address, message.From.ToString());
                        }

                        foreach (var autoReplySingleAddress in autoReplyAddresses)
                        {
                            // The same "id_date" MD5 key as in RunFilter, so a reply already
                            // stored for this message and address is found and skipped.
                            var hashCode = $"{message.Id}_{message.Date}".ComputeMd5String();
                            var notSentMessagesAnyone = GetNotSentMessages(sendAutoActions, autoReplySingleAddress.Key,
                                new List<(string, EmailMessage)> { (hashCode, message) },
                                EmailFilterAction.AutoReply);

                            if (notSentMessagesAnyone.FastAny())
                            {
                                SendAutoReply(
                                    user,
                                    message,
                                    autoReplySingleAddress.Key,
                                    autoReplySingleAddress.Value,
                                    autoReply);

                                var ms = new EmailMessageAutoActions
                                {
                                    HashCode = hashCode,
                                    ActionType = EmailFilterAction.AutoReply,
                                    UserEmailId = folder.UserEmailId,
                                    ToSend = autoReplySingleAddress.Key.Trim().ToLowerInvariantLocal()
                                };
                                sendAutoActions.Add(ms);
                                addedActions.Add(ms);
                            }
                        }
                    }
                }


                _emailMessageAutoActionsRepository.Save(addedActions);

                // Message Uid values are cast to uint to build MailKit UniqueIds for the flag
                // calls.
                var uniqueIds = allMatch.Select(x => new UniqueId((uint)x.Uid)).ToList();
                if (action.MarkAsRead)
                {
                    allMatch.ForEach(x => x.WasRead = true);
                    // The callback opens the folder read-write before adding the flag; the true
                    // argument requests a silent store.
                    _emailFolderService.Run(imapFolder =>
                    {
                        imapFolder.Open(FolderAccess.ReadWrite);
                        imapFolder.AddFlags(uniqueIds, MessageFlags.Seen, true);
                    }, user, folderId);

                    save = true;
                }

                if (action.MarkAsFavorite)
                {
                    allMatch.ForEach(x => x.Important = true);
                    _emailFolderService.Run(imapFolder =>
                    {
                        imapFolder.Open(FolderAccess.ReadWrite);
                        imapFolder.AddFlags(uniqueIds, MessageFlags.Flagged, true);
                    }, user, folderId);

                    save = true;
                }

                if (allowImapTargetActions)
                {
                    _logger.LogInformation("Move to imap folder: {ToId} from: {FolderId}",
                        targetFolderId, folderId);
                    // Save becomes the negation of MoveMessages' result. This replaces any value
                    // set by the flag steps above.
                    save = !MoveMessages(folder.Id, targetFolderId.Value, user, allMatch);
                }

                // When set, all matched messages are persisted and queued for indexing.
                if (save)
                {
                    _emailMessageService.SaveMessages(new PersistEmailMessageRequest
                    {
                        Items = allMatch,
                        Source = nameof(CheckConditions),
                        NeedIndexing = true
                    });
                }
            }
        }

        /// <summary>
        /// For example, Type Remove with Remove false and no MoveToFolderId resolves to the Deleted
        /// folder's id, or null if the account has none. Every other case returns MoveToFolderId as
        /// given, which may be null.
        /// </summary>
        private long? GetFilterTargetFolderId(EmailSettingsFilterAction action, long userEmailId)
        {
            if (!action.Remove &&
                action.MoveToFolderId == null &&
                action.Type == EmailFilterAction.Remove)
            {
                var trashFolder = _emailFolderService.GetSpecialFolder(userEmailId, EmailFolderType.Deleted);
                return trashFolder?.Id;
            }

            return action.MoveToFolderId;
        }

        /// <summary>
        /// A null folder is not suppressed.
        /// </summary>
        private static bool IsAutoReplySuppressedTarget(EmailFolder? folder)
        {
            return folder?.Type is EmailFolderType.Spam
                or EmailFolderType.Reviews
                or EmailFolderType.Deleted;
        }

        /// <summary>
        /// Returns the hash/message pairs with no stored action of the same hash, action type and
        /// recipient. The recipient is trimmed and lower-cased to match the stored form. A null
        /// recipient returns an empty list.
        /// </summary>
        private static List<(string, EmailMessage)> GetNotSentMessages(List<EmailMessageAutoActions> allExistAutoActions,
            string toSend, List<(string, EmailMessage)> hashMessageList, EmailFilterAction actionType)
        {
            var result = new List<(string, EmailMessage)>();
            if (toSend == null)
            {
                return result;
            }

            foreach (var itemHash in hashMessageList)
            {
                var anyoneSentItem = allExistAutoActions.FirstOrDefault(e
                    => e.HashCode == itemHash.Item1 &&
                       e.ActionType == actionType &&
                       e.ToSend == toSend.Trim().ToLowerInvariantLocal());
                if (anyoneSentItem == null)
                {
                    result.Add((itemHash.Item1, itemHash.Item2));
                }
            }

            return result;
        }

        #endregion

        private void SendCopyReply(long userEmailId, Contracts.Models.User user,
            List<EmailMessage> messages, List<string> toEmails)
        {
            // An empty recipient list returns before any message is processed.
            if (toEmails.Count == 0)
            {
                return;
            }

            foreach (var message in messages)
            {
                var filteredToEmails = new List<string>();
                if (!string.IsNullOrWhiteSpace(message.From?.Address))
                {
                    var address = message.From.Address.ToLowerInvariantLocal();
                    foreach (var toEmail in toEmails)
                    {
                        if (!toEmail.Contains(address, StringComparison.OrdinalIgnoreCase))
                        {
                            filteredToEmails.Add(toEmail);
                        }
                    }
                }
                else
                {
                    filteredToEmails.AddRange(toEmails);
                }

                if (filteredToEmails.Count == 0)
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation(
                            "ForwardCopy skip: recipients empty after filtering; userEmailId:{UserEmailId}; subject:{EmailMessageSubject}",
                            userEmailId,
                            message.Subject);
                    }

                    continue;
                }

                var joined = string.Join(",", filteredToEmails);
                // A null copy means nothing is sent for this message.
                var copy = GetOrCreateForwardCopy(message, filteredToEmails, userEmailId, user);
                if (copy != null)
                {
                    try
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation(
                                "ForwardCopy start: subject:'{ForwardCopySubject}'; userEmailId:{UserEmailId}; to:{JoinedRecipients}",
                                copy.Subject, userEmailId, joined);
                        }

                        // WasSent is set and the copy saved only after the enqueue call returns.
                        // An exception skips both and is logged, and the loop moves on to the next
                        // message.
                        _emailMessageOutboxService.EnqueueSend(copy, user, true);
                        copy.WasSent = true;
                        _emailMessageService.SaveMessages(new PersistEmailMessageRequest
                        {
                            Items = [copy],
                            Source = "ForwardCopy",
                            NeedIndexing = true
                        });
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation(
                                "ForwardCopy success: subject:'{ForwardCopySubject}'; userEmailId:{UserEmailId}; to:{JoinedRecipients}",
                                copy.Subject, userEmailId, joined);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e,
                            "ForwardCopy fail: subject:'{ForwardCopySubject}'; userEmailId:{UserEmailId}; to:{JoinedRecipients}",
                            copy.Subject, userEmailId, joined);
                    }
                }
            }
        }
    }
}
