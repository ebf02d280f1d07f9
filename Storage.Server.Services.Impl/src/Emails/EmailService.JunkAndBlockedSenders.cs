/*
 * Handles junk mail and blocked senders for the email service. It trains and queries the adaptive
 * junk filter, and moves messages from a folder to that mailbox's Spam folder, or its Trash folder
 * when there is no Spam, either by classifier score or because the sender is blocked. It also
 * validates mail filter settings against the settings' mailbox, tests SMTP connectivity and
 * maintains the blocked-sender list. The two private move routines receive the caller's message
 * list and, only after a successful move, strip the moved messages out of it, so later processing
 * sees only what stayed. Blocked-sender addresses always pass through NormalizeBlockedSenderEmail
 * before they are stored, looked up or compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using Newtonsoft.Json;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Addresses.Entities;

namespace Storage.Server.Services.Impl.Emails
{
    public sealed partial class EmailService : IEmailService
    {
        /// <summary>
        /// Feeds each requested message to the junk filter as spam or not spam, under the mailbox
        /// that owns the message's folder. Training happens message by message, so an error partway
        /// leaves the earlier messages already trained.
        /// </summary>
        public void TrainJunk(JunkTrainRequest request, User user)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(user);
            if (_emailJunkFilterService == null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Adaptive junk filter is not available");
            }

            // Keeps only positive ids, removes duplicates and caps the request at 500, so [0, 7,
            // 7, -3] trains message 7 once; an empty or null list is rejected with BadRequest.
            var ids = request.MessageIds?.Where(x => x > 0).Distinct().Take(500).ToList();
            if (!ids.FastAny())
            {
                throw new ApiException(ApiStatusCode.BadRequest, "MessageIds are required");
            }

            // Caches folders by FolderId, including null results, so messages sharing a folder
            // cost one repository call; messages whose folder is gone are skipped silently.
            var folders = new Dictionary<long, EmailFolder?>();
            var messages = _emailMessageRepository.GetByIds(ids!);
            foreach (var message in messages)
            {
                if (!folders.TryGetValue(message.FolderId, out var folder))
                {
                    folder = _emailFolderRepository.GetById(message.FolderId);
                    folders[message.FolderId] = folder;
                }

                if (folder == null)
                {
                    continue;
                }

                // The first message the user cannot read stops the loop with NotAcceptable.
                var access = HasRights(user, message, AccessType.Read);
                if (!access)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have access rights to message {message.Id}");
                }

                _emailJunkFilterService.Train(folder.UserEmailId, message, request.IsSpam);
            }
        }

        /// <summary>
        /// Returns the classifier's junk score for one message. The result is 0 when no junk filter
        /// is configured, when the message's folder no longer exists, or when the classifier gives
        /// no score for the id. A missing message and an unreadable one produce the same
        /// NotAcceptable error.
        /// </summary>
        public double GetJunkScore(long id, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            if (_emailJunkFilterService == null)
            {
                return 0;
            }

            var message = _emailMessageRepository.GetByIds(new List<long> { id }).FirstOrDefault();
            if (message == null || !HasRights(user, message, AccessType.Read))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Message not found {id}");
            }

            var folder = _emailFolderRepository.GetById(message.FolderId);
            if (folder == null)
            {
                return 0;
            }

            var scores = _emailJunkFilterService.Classify(folder.UserEmailId, new[] { message });
            return scores != null && scores.TryGetValue(message.Id, out var x) ? x : 0;
        }

        /// <summary>
        /// Classifies the list with the adaptive filter and moves messages at or above the
        /// mailbox's threshold to Spam, falling back to Trash. It returns at once unless a filter
        /// service exists, settings are present with AdaptiveJunkEnabled, and the list has
        /// messages. Any exception, including one from the classifier, is logged as a warning and
        /// swallowed, leaving the list as it was.
        /// </summary>
        private void MoveAdaptiveJunkToSpam(List<EmailMessage> list, EmailFolder folder, User user, EmailSettingsItem settings)
        {
            var conf = settings?.Struct;
            if (_emailJunkFilterService == null || conf == null || !conf.AdaptiveJunkEnabled || !list.FastAny())
            {
                return;
            }

            try
            {
                // JunkThreshold is a percentage; values outside 1..100, such as 0, fall back to
                // DefaultJunkThresholdPercent. A value of 85 gives 0.85, so a message scored 0.85
                // is junk and one scored 0.849 is not.
                var thPercent = conf.JunkThreshold >= 1 && conf.JunkThreshold <= 100
                    ? conf.JunkThreshold
                    : DefaultJunkThresholdPercent;
                var threshold = thPercent / 100.0;
                var scores = _emailJunkFilterService.Classify(folder.UserEmailId, list);
                // Messages that the classifier returned no score for are never treated as junk.
                var junk = list.Where(x => scores.TryGetValue(x.Id, out var p) && p >= threshold).ToList();
                if (junk.Count == 0)
                {
                    return;
                }

                // Spam is preferred and Trash is used only when Spam is missing; with neither, the
                // messages stay in place and a warning is logged.
                var spamFolder = _emailFolderService.GetSpecialFolder(folder.UserEmailId, EmailFolderType.Spam)
                    ?? _emailFolderService.GetSpecialFolder(folder.UserEmailId, EmailFolderType.Trash);
                if (spamFolder == null)
                {
                    _logger.LogWarning(
                        "Не найдена папка спама для адаптивного антиспама. UserId={UserId}; UserEmailId={UserEmailId}; FolderId={FolderId}",
                        user.Id, folder.UserEmailId, folder.Id);
                    return;
                }

                var ids = junk.Select(x => x.Id).ToArray();
                if (!MoveMessageNew(folder.Id, spamFolder.Id, ids, user))
                {
                    _logger.LogWarning(
                        "Не удалось переместить письма в спам (адаптивный антиспам). UserId={UserId}; UserEmailId={UserEmailId}; MessageIds={MessageIds}",
                        user.Id, folder.UserEmailId, string.Join(",", ids));
                    return;
                }

                _logger.LogInformation(
                    "Адаптивный антиспам перенёс писем в спам: {Count}; UserEmailId={UserEmailId}",
                    junk.Count, folder.UserEmailId);
                // Moved messages leave the caller's list only here, after the move succeeded, so a
                // failed move keeps them for later steps.
                RemoveBlockedMessagesFromFilterList(list, junk);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка адаптивного антиспама. UserId={UserId}; UserEmailId={UserEmailId}",
                    user.Id, folder.UserEmailId);
            }
        }

        /// <summary>
        /// Moves messages whose From address is on the mailbox's blocked-sender list to Spam, or
        /// Trash, and then removes them from the caller's list. Distinct non-blank raw addresses go
        /// to GetExistingBlockedSenderEmails, which returns the blocked ones in normalized form.
        /// Unlike the adaptive path, exceptions from the lookup or the move are not caught here.
        /// </summary>
        private void MoveBlockedSendersToSpam(List<EmailMessage> list, EmailFolder folder, User user)
        {
            var senders = list
                .Select(x => x.From?.Address)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList();

            var blockedEmails = GetExistingBlockedSenderEmails(folder.UserEmailId, senders!).ToHashSet();
            if (!blockedEmails.FastAny())
            {
                return;
            }

            // Each message's address is normalized with the same function before testing
            // membership, so raw addresses differing only by surrounding spaces still match the
            // normalized set.
            var blockedMessages = list
                .Where(x => blockedEmails.Contains(NormalizeBlockedSenderEmail(x.From?.Address) ?? string.Empty))
                .ToList();

            if (!blockedMessages.FastAny())
            {
                return;
            }

            // Same fallback as the adaptive path: Spam, then Trash, otherwise log and leave the
            // messages.
            var spamFolder = _emailFolderService.GetSpecialFolder(folder.UserEmailId, EmailFolderType.Spam)
                ?? _emailFolderService.GetSpecialFolder(folder.UserEmailId, EmailFolderType.Trash);
            if (spamFolder == null)
            {
                _logger.LogWarning(
                    "Не найдена папка спама для заблокированных отправителей. UserId={UserId}; UserEmailId={UserEmailId}; FolderId={FolderId}",
                    user.Id,
                    folder.UserEmailId,
                    folder.Id);
                return;
            }

            var ids = blockedMessages.Select(x => x.Id).ToArray();
            if (!MoveMessageNew(folder.Id, spamFolder.Id, ids, user))
            {
                _logger.LogWarning(
                    "Не удалось переместить письма от заблокированных отправителей в спам. UserId={UserId}; UserEmailId={UserEmailId}; FromFolderId={FromFolderId}; SpamFolderId={SpamFolderId}; MessageIds={MessageIds}",
                    user.Id,
                    folder.UserEmailId,
                    folder.Id,
                    spamFolder.Id,
                    string.Join(",", ids));
                return;
            }

            RemoveBlockedMessagesFromFilterList(list, blockedMessages);
        }

        /// <summary>
        /// Removes by Id rather than by reference, so any list entry with a moved message's Id is
        /// dropped, even a separate instance.
        /// </summary>
        private static void RemoveBlockedMessagesFromFilterList(List<EmailMessage> list, List<EmailMessage> blockedMessages)
        {
            var blockedIds = blockedMessages.Select(x => x.Id).ToHashSet();
            list.RemoveAll(x => blockedIds.Contains(x.Id));
        }

        /// <summary>
        /// Flags each filter instead of rejecting the settings. IsValid is reset to true, then
        /// cleared when the source folder is missing or in another mailbox, when a Move action has
        /// neither a target nor another action to run, or when the target folder is missing, in
        /// another mailbox, or a service folder. Invalid filters are logged and kept; the list is
        /// rebuilt with the same filters in the same order.
        /// </summary>
        private void ValidateFilter(User user, EmailSettingsItem item, long userEmailId)
        {
            if (item?.Struct?.Filters != null)
            {
                var filters = new List<EmailSettingsFilter>();
                foreach (var filter in item.Struct.Filters)
                {
                    filter.IsValid = true;

                    // A FolderId of 0 skips the source-folder check.
                    if (filter.FolderId != 0)
                    {
                        var folder = _emailFolderService.GetFolderWithRights(filter.FolderId, user);
                        if (folder == null || folder.UserEmailId != userEmailId)
                        {
                            filter.IsValid = false;
                            _logger.LogWarning(
                                "Исходная папка фильтра не относится к почтовому ящику настроек. UserId={UserId}; UserEmailId={UserEmailId}; FolderId={FolderId}; FilterName={FilterName}",
                                user.Id,
                                userEmailId,
                                filter.FolderId,
                                filter.Name);
                        }
                    }

                    var action = filter.Action;
                    var targetFolderId = action?.MoveToFolderId;
                    // A Move without a target folder stays valid only if
                    // HasExecutableActionWithoutMove finds something else to run, such as
                    // MarkAsRead.
                    if (action != null && action.Type == EmailFilterAction.Move && !targetFolderId.HasValue && !HasExecutableActionWithoutMove(action))
                    {
                        filter.IsValid = false;
                        _logger.LogWarning("Move action can not be without folder Id {SerializeObject}; userId:{UserId}",
                            JsonConvert.SerializeObject(filter), user.Id);
                    }

                    // The target folder is checked whenever it is set, whatever the action type.
                    if (targetFolderId.HasValue)
                    {
                        var folder = _emailFolderService.GetFolderWithRights(targetFolderId.Value, user);
                        if (folder == null || folder.UserEmailId != userEmailId)
                        {
                            filter.IsValid = false;
                            _logger.LogWarning(
                                "Целевая папка фильтра не найдена в почтовом ящике настроек. FolderId={FolderId}; UserId={UserId}; UserEmailId={UserEmailId}; FilterName={FilterName}",
                                targetFolderId.Value,
                                user.Id,
                                userEmailId,
                                filter.Name);
                        }
                        else if (IsForbiddenFilterTarget(folder))
                        {
                            filter.IsValid = false;
                            _logger.LogWarning(
                                "Перемещение фильтром в служебную папку запрещено. FolderId={FolderId}; FolderType={FolderType}; UserId={UserId}; FilterName={FilterName}",
                                targetFolderId.Value,
                                folder.Type,
                                user.Id,
                                filter.Name);
                        }
                    }

                    filters.Add(filter);
                }

                item.Struct.Filters = filters;
            }
        }

        /// <summary>
        /// Stricter counterpart of ValidateFilter that throws instead of flagging. With no target
        /// folder there is nothing to check. Otherwise the folder must be returned for write access
        /// (NotFound if not), belong to the same mailbox, and not be a service folder (both
        /// NotAcceptable).
        /// </summary>
        private void ValidateFilterFolder(EmailSettingsFilter filter, long userEmailId, User user)
        {
            var targetFolderId = filter?.Action?.MoveToFolderId;
            if (!targetFolderId.HasValue)
            {
                return;
            }

            var folder = _emailFolderService.GetFolderWithRights(targetFolderId.Value, user, AccessType.Write);
            if (folder == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Email folder not found {targetFolderId.Value} for user {user.Id}");
            }

            if (folder.UserEmailId != userEmailId)
            {
                _logger.LogWarning(
                    "Запуск фильтра с целевой папкой другого почтового ящика запрещён. UserId={UserId}; UserEmailId={UserEmailId}; TargetFolderId={TargetFolderId}; TargetUserEmailId={TargetUserEmailId}; FilterName={FilterName}",
                    user.Id,
                    userEmailId,
                    folder.Id,
                    folder.UserEmailId,
                    filter.Name);
                throw new ApiException(ApiStatusCode.NotAcceptable, "Целевая папка фильтра относится к другому почтовому ящику");
            }

            if (IsForbiddenFilterTarget(folder))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Перемещение фильтром в служебную папку запрещено");
            }
        }

        /// <summary>
        /// True for Sent, Spam, Trash, AutoArchived, Deleted and Drafts folders; a null folder
        /// gives false because the type pattern cannot match.
        /// </summary>
        private static bool IsForbiddenFilterTarget(EmailFolder? folder)
        {
            return folder?.Type is EmailFolderType.Sent
                or EmailFolderType.Spam
                or EmailFolderType.Trash
                or EmailFolderType.AutoArchived
                or EmailFolderType.Deleted
                or EmailFolderType.Drafts;
        }

        /// <summary>
        /// True when the action does something besides moving: marking, removal, an auto-reply, a
        /// non-empty copy list, or an action type of AutoReply. A null action gives false.
        /// </summary>
        private static bool HasExecutableActionWithoutMove(EmailSettingsFilterAction action)
        {
            if (action == null)
            {
                return false;
            }

            if (action.MarkAsRead
                || action.MarkAsFavorite
                || action.Remove
                || action.AutoReply != null
                || (action.SendCopyToEmails != null && action.SendCopyToEmails.FastAny()))
            {
                return true;
            }

            return action.Type == EmailFilterAction.AutoReply;
        }

        /// <summary>
        /// Tests the mailbox's SMTP settings by connecting and authenticating a new client; any
        /// error propagates to the caller, and the client is disposed either way.
        /// </summary>
        public void CheckConnectSmtp(UserEmail email, int? timeout)
        {
            ArgumentNullException.ThrowIfNull(email);
            using (var smtp = new SmtpClient())
            {
                var server = email.EmailServer!;
                ConnectSmtp(server, smtp, email, timeout);
            }
        }

        /// <summary>
        /// Connects and, unless the login type is EmailWithoutLoginAndPassword, authenticates the
        /// given client. SmtpConnectionType is cast straight to MailKit's SecureSocketOptions, so
        /// stored values must line up with that enum.
        /// </summary>
        private void ConnectSmtp(EmailServer server, SmtpClient client, UserEmail email, int? timeout = null)
        {
            var type = (MailKit.Security.SecureSocketOptions)server.SmtpConnectionType;

            if (_securitySettings.SwitchOffCheckSslCert)
            {
                client.ServerCertificateValidationCallback += (_, _, _, _) => { return true; };
                client.CheckCertificateRevocation = false;
            }
            if (timeout != null)
            {
                // MailKit's Timeout is in milliseconds; a null timeout keeps the client's default.
                client.Timeout = timeout.Value;
            }
            try
            {
                client.Connect(server.SmtpServer, server.SmtpPort, type);
            }
            catch (Exception e)
            {
                // Connection errors are logged with the mailbox and server ids and rethrown
                // unchanged.
                _logger.LogError(e, "email:{UserEmail};UserId:{EmailUserId};ServerId:{ServerId};Message:{EMessage}", email, email.UserId, server.Id, e.Message);
                throw;
            }

            var password = email.Password!;
            try
            {
                password = _cryptoStorageService.Decrypt(email.Password);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{EMessage}", ex.Message);
            }

            // Both the login name and the SASL mechanism name come from the provider, chosen by
            // the server's SmtpLoginType.
            var login = _saslMechanismProvider.GetEmailLogin(server.SmtpLoginType, email);

            try
            {
                var loginPlain = _saslMechanismProvider.GetLoginPlain(server.SmtpLoginType);
                if (server.SmtpLoginType != EmailLoginType.EmailWithoutLoginAndPassword)
                {
                    // Builds the mechanism named by loginPlain from the password and the computed
                    // login.
                    var oauth2 = SaslMechanism.Create(loginPlain, new NetworkCredential { Password = password, UserName = login });
                    client.Authenticate(oauth2);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "login:{Login};UserId:{EmailUserId};ServerId:{ServerId};Message:{EMessage}", login, email.UserId, server.Id, ex.Message);
                throw;
            }
        }

        public bool HasRights(long userEmailId, User user, AccessType accessType = AccessType.Read)
        {
            return _userEmailService.HasRightsToEmail(userEmailId, user, accessType);
        }

        /// <summary>
        /// Requires read access to the mailbox, then lists its blocked senders. The user's
        /// accessible customer ids, address-book ids and global-access flag are passed to the
        /// repository query, and the entities are mapped to responses.
        /// </summary>
        public List<EmailBlockedSenderResponse> GetBlockedSenders(long userEmailId, User user)
        {
            if (!HasRights(userEmailId, user))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Does not have access to email {userEmailId}");
            }

            bool hasGlobalAccess = _customerScopeAccessService.HasGlobalAccess(user);
            List<int> accessibleCustomerIds = _customerScopeAccessService.GetAccessibleCustomerIds(user);
            List<long> accessibleAddressBookIds = _addressBookService.GetUserAddressBooks(user)
                .Select(x => x.Id)
                .ToList();

            return _emailBlockedSenderRepository.GetByUserEmailId(userEmailId, accessibleCustomerIds, accessibleAddressBookIds, hasGlobalAccess)
                .Select(MapBlockedSenderResponse)
                .ToList();
        }

        /// <summary>
        /// Requires write access. The address is normalized before validation and storage, so
        /// surrounding spaces do not fail validation and the stored form matches later lookups;
        /// blank or invalid addresses fail with BadRequest.
        /// </summary>
        public EmailBlockedSenderResponse AddBlockedSender(long userEmailId, string? email, User user)
        {
            if (!HasRights(userEmailId, user, AccessType.Write))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Does not have access to email {userEmailId}");
            }

            var normalizedEmail = NormalizeBlockedSenderEmail(email);
            if (string.IsNullOrWhiteSpace(normalizedEmail) || !StringHelper.IsValidEmail(normalizedEmail))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54016, "InvalidEmail");
            }

            bool hasGlobalAccess = _customerScopeAccessService.HasGlobalAccess(user);
            List<int> accessibleCustomerIds = _customerScopeAccessService.GetAccessibleCustomerIds(user);
            List<long> accessibleAddressBookIds = _addressBookService.GetUserAddressBooks(user)
                .Select(x => x.Id)
                .ToList();

            var sender = _emailBlockedSenderRepository.Add(userEmailId, normalizedEmail, accessibleCustomerIds, accessibleAddressBookIds, hasGlobalAccess);
            return MapBlockedSenderResponse(sender);
        }

        /// <summary>
        /// Requires write access; the delete is scoped by both the mailbox and the entry id.
        /// </summary>
        public bool DeleteBlockedSender(long userEmailId, long id, User user)
        {
            if (!HasRights(userEmailId, user, AccessType.Write))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Does not have access to email {userEmailId}");
            }

            return _emailBlockedSenderRepository.Delete(userEmailId, id);
        }

        /// <summary>
        /// Normalizes the address first; null or blank input returns false without a repository
        /// call.
        /// </summary>
        public bool IsBlockedSender(long userEmailId, string? email)
        {
            var normalizedEmail = NormalizeBlockedSenderEmail(email);
            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                return false;
            }

            return _emailBlockedSenderRepository.Exists(userEmailId, normalizedEmail);
        }

        /// <summary>
        /// Normalizes, drops blank values and removes duplicates, then asks the repository which of
        /// the remaining addresses are blocked for the mailbox. Null or all-blank input returns an
        /// empty list without a query.
        /// </summary>
        public List<string> GetExistingBlockedSenderEmails(long userEmailId, List<string> emails)
        {
            var normalized = emails?
                .Select(NormalizeBlockedSenderEmail)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList() ?? new List<string>();

            if (!normalized.FastAny())
            {
                return new List<string>();
            }

            return _emailBlockedSenderRepository.GetExistingEmails(userEmailId, normalized!);
        }

        /// <summary>
        /// Trims, then applies ToLowerInvariantLocal; null stays null. Storing, lookups and
        /// comparisons all use this so they agree.
        /// </summary>
        private static string? NormalizeBlockedSenderEmail(string? email)
        {
            return email?.Trim().ToLowerInvariantLocal();
        }

        /// <summary>
        /// Copies the entity fields one to one into the API response.
        /// </summary>
        private static EmailBlockedSenderResponse MapBlockedSenderResponse(EmailBlockedSender sender)
        {
            return new EmailBlockedSenderResponse
            {
                Id = sender.Id,
                Email = sender.Email,
                CreatedAt = sender.CreatedAt,
                Name = sender.Name,
                ContactId = sender.ContactId,
                UserId = sender.UserId,
                HasAvatar = sender.HasAvatar
            };
        }
    }
}
