/*
 * Handles a user's mail accounts and moving and saving messages between mail folders. Messages can
 * be copied into an IMAP folder with per-message UIDs; if any append fails, the copies already
 * added are removed. Moves either change only the stored folder of the rows or call IMAP MOVE and
 * store the new UIDs the server reports. Account saving resolves the owning user, checks
 * permissions, normalizes the address, runs the integration and credential checks, and encrypts
 * the password only when the account is persisted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MailKit;
using MailKit.Search;
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails
{
    public sealed partial class EmailService : IEmailService
    {
        /// <summary>
        /// Appends each message to the target IMAP folder as seen and records the UID it got.
        /// Message objects get their UIDs only after every append succeeds; on any failure they are
        /// left unchanged, the copies already added are removed, and false is returned.
        /// </summary>
        private bool TryAppendScheduledMessagesToImapTrash(EmailFolder targetFolder, User user, List<EmailMessage> messages)
        {
            var userEmail = _emailFolderService.GetUserEmail(user, targetFolder);
            // The client is disposed when the method returns, after the finally block has closed
            // the folder.
            using var imap = _imapServiceProvider.GetClient(userEmail);
            var imapTarget = _emailFolderService.GetImapFolder(user, targetFolder, imap);
            if (imapTarget == null)
            {
                _logger.LogWarning(
                    "Не найдена целевая IMAP-папка для перемещения запланированных писем. UserId={UserId}; FolderId={FolderId}; Path={Path}",
                    user.Id,
                    targetFolder.Id,
                    targetFolder.Path);
                return false;
            }

            // Maps the internal message Id to its new IMAP UID. It doubles as the rollback set,
            // because every UID it holds is a copy this call added.
            var addedUids = new Dictionary<long, long>();
            try
            {
                imapTarget.Open(FolderAccess.ReadWrite);
                foreach (var message in messages)
                {
                    var mimeMessage = _mimeMessageBuilder.ToMimeMessage(message, user);
                    // The server may not report the UID of an appended message, so a null result
                    // falls back to a header search.
                    var uid = imapTarget.Append(FormatOptions.Default, mimeMessage, MessageFlags.Seen);
                    if (!uid.HasValue)
                    {
                        if (!TryResolveAppendedMessageUid(imapTarget, message, out var resolvedUid))
                        {
                            _logger.LogWarning(
                                "IMAP APPEND не вернул UID и UID не найден поиском при перемещении запланированного письма в корзину. UserId={UserId}; MessageId={MessageId}; MimeMessageId={MimeMessageId}; FolderId={FolderId}; Path={Path}",
                                user.Id,
                                message.Id,
                                message.MessageId,
                                targetFolder.Id,
                                targetFolder.Path);
                            // Rolls back before returning, so a failed batch leaves none of its
                            // earlier copies in the folder.
                            RemoveAppendedMessagesFromImapFolder(imapTarget, addedUids.Values);
                            return false;
                        }

                        uid = resolvedUid;
                    }

                    // UniqueId.Id is a uint, so it widens into the long UID field without loss.
                    addedUids[message.Id] = uid.Value.Id;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Ошибка IMAP APPEND при перемещении запланированных писем в корзину. UserId={UserId}; FolderId={FolderId}; Path={Path}",
                    user.Id,
                    targetFolder.Id,
                    targetFolder.Path);
                // If Open itself threw, the map is still empty and the cleanup returns at once.
                RemoveAppendedMessagesFromImapFolder(imapTarget, addedUids.Values);
                return false;
            }
            finally
            {
                if (imapTarget.IsOpen)
                {
                    imapTarget.Close();
                }
            }

            // At this point the loop finished for every message, so each Id has an entry and the
            // lookup cannot miss.
            foreach (var message in messages)
            {
                message.Uid = addedUids[message.Id];
            }

            return true;
        }

        /// <summary>
        /// Finds the UID of a just-appended message by searching its Message-Id header. It returns
        /// false when the message has no Message-Id, when nothing matches, or when the search
        /// throws, and it logs the exception in that last case.
        /// </summary>
        private bool TryResolveAppendedMessageUid(IMailFolder imapFolder, EmailMessage message, out UniqueId uid)
        {
            uid = default;
            if (string.IsNullOrWhiteSpace(message.MessageId))
            {
                return false;
            }

            try
            {
                // HeaderContains matches a substring, so older copies with the same header can
                // match too.
                var uids = imapFolder.Search(SearchQuery.HeaderContains("Message-Id", message.MessageId));
                if (uids.Count == 0)
                {
                    return false;
                }

                // IMAP gives new messages ascending UIDs in a folder, so the highest match is
                // taken as the latest append. For example, matches 10, 57 and 31 give 57.
                uid = uids.OrderByDescending(x => x.Id).First();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось найти UID письма после IMAP APPEND без UID.");
                return false;
            }
        }

        /// <summary>
        /// Opens its own client and folder for the given account, removes the listed UIDs through
        /// the overload below, and closes the folder even if that throws. A missing folder is
        /// logged and nothing is removed.
        /// </summary>
        private void RemoveAppendedMessagesFromImapFolder(EmailFolder targetFolder, User user, IEnumerable<long> uids)
        {
            var userEmail = _emailFolderService.GetUserEmail(user, targetFolder);
            using var imap = _imapServiceProvider.GetClient(userEmail);
            var imapTarget = _emailFolderService.GetImapFolder(user, targetFolder, imap);
            if (imapTarget == null)
            {
                _logger.LogWarning(
                    "Не найдена IMAP-папка для очистки добавленных писем. UserId={UserId}; FolderId={FolderId}; Path={Path}",
                    user.Id,
                    targetFolder.Id,
                    targetFolder.Path);
                return;
            }

            try
            {
                RemoveAppendedMessagesFromImapFolder(imapTarget, uids);
            }
            finally
            {
                if (imapTarget.IsOpen)
                {
                    imapTarget.Close();
                }
            }
        }

        /// <summary>
        /// Marks the given UIDs as deleted and expunges them. Every error is logged and swallowed,
        /// so it can run inside failure paths without hiding the original result.
        /// </summary>
        private void RemoveAppendedMessagesFromImapFolder(IMailFolder imapFolder, IEnumerable<long> uids)
        {
            // Zero and negative values are dropped because they are not server UIDs. Positive
            // values are cast to uint to build a UniqueId.
            var uidList = uids
                .Where(x => x > 0)
                .Select(x => new UniqueId((uint)x))
                .ToList();
            if (uidList.Count == 0)
            {
                return;
            }

            try
            {
                // Opens the folder when it is not already open, because this is called both with a
                // folder the caller still has open and with one it has not opened.
                if (!imapFolder.IsOpen)
                {
                    imapFolder.Open(FolderAccess.ReadWrite);
                }

                // The final true makes the flag change silent. Expunge without a UID set removes
                // every message flagged Deleted in the folder, not just these.
                imapFolder.AddFlags(uidList, MessageFlags.Deleted, true);
                imapFolder.Expunge();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось удалить частично добавленные письма из IMAP-папки.");
            }
        }

        /// <summary>
        /// Returns a non-positive value, which IsLocalOnlyMove reads as a message with no server
        /// copy. A stored row keeps its negative UID or uses -Id: Id 42 with Uid 0 gives -42, and
        /// with Uid -7 gives -7. An unsaved message negates a positive UID, so Uid 15 gives -15. If
        /// both values are zero, it uses the negated current UTC tick count.
        /// </summary>
        private static long GetLocalUid(EmailMessage message)
        {
            if (message.Id > 0)
            {
                return message.Uid < 0 ? message.Uid : -message.Id;
            }

            if (message.Uid < 0)
            {
                return message.Uid;
            }

            if (message.Uid > 0)
            {
                return -message.Uid;
            }

            return -DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Moves messages by internal Id and then recalculates the counters of both folders. An
        /// empty id set means the whole source folder: the ids come from the repository's
        /// external-id lookup for fromId.
        /// </summary>
        public bool MoveMessageNew(long fromId, long toId, long[] ids, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            if (!ids.FastAny())
            {
                ids = _emailMessageRepository.GetExternalIds(fromId, null).Select(x => x.Value.Id).ToArray();
            }

            var emailMessages = _emailMessageRepository.GetByIds(ids.ToList());
            // An empty lookup is only logged. MoveMessages still runs and the counters are still
            // recalculated.
            if (!emailMessages.FastAny())
            {
                _logger.LogWarning(
                    "MoveMessageNew не нашел письма по внутренним Id. UserId={UserId}; FromFolderId={FromFolderId}; ToFolderId={ToFolderId}; MessageIds={MessageIds}",
                    user.Id,
                    fromId,
                    toId,
                    ids == null ? string.Empty : string.Join(",", ids));
            }
            var result = MoveMessages(fromId, toId, user, emailMessages);
            SafeRecalcCounters(fromId, toId);
            return result;
        }

        /// <summary>
        /// True only when both folders belong to the same account and no message has a positive
        /// UID, meaning nothing exists on the server. An empty list passes because TrueForAll is
        /// true for no elements.
        /// </summary>
        private static bool IsLocalOnlyMove(EmailFolder from, EmailFolder to, List<EmailMessage> messages)
        {
            if (from.UserEmailId != to.UserEmailId)
                return false;

            return messages.TrueForAll(x => x.Uid <= 0);
        }

        /// <summary>
        /// Moves rows to the target folder in storage only, with no server call, and returns how
        /// many were moved, or 0 when there are none.
        /// </summary>
        private int MoveMessageLocal(EmailFolder targetFolder, List<EmailMessage> messages)
        {
            if (messages.FastAny())
            {
                foreach (var message in messages)
                {
                    message.FolderId = targetFolder.Id;
                }

                var data = messages.Select(x => new EmailMessageData
                {
                    Id = x.Id,
                    FolderId = x.FolderId,
                    FolderVersion = targetFolder.Version,
                    Uid = x.Uid
                }).ToList();
                // The mask writes only FolderId and FolderVersion, so the Uid in the data rows is
                // not stored.
                _emailMessageRepository.SaveData(data, EmailMessageDataItems.FolderId | EmailMessageDataItems.FolderVersion);
                return messages.Count;
            }

            return 0;
        }

        /// <summary>
        /// Moves messages on the server with IMAP MOVE, then updates the stored folder and UID of
        /// each row. It returns 0 without changes when a folder is missing or the list is empty.
        /// </summary>
        private int MoveMessageInternal(long toId, List<EmailMessage> messages, IMailFolder imapFolderFrom, IMailFolder imapFolderTo)
        {
            if (imapFolderFrom == null || imapFolderTo == null || messages == null || !messages.FastAny())
            {
                return 0;
            }

            // The target folder is loaded only for its Version, which is stamped on every moved
            // row.
            var folder = _emailFolderRepository.GetById(toId);
            // Only messages with a positive UID exist on the server. The rest are moved in storage
            // alone, through the loop below.
            var uids = messages
                .Where(x => x.Uid > 0)
                .Select(x => new UniqueId((uint)x.Uid))
                .ToList();
            UniqueIdMap uidMap = null;
            if (uids.Count > 0)
            {
                uidMap = imapFolderFrom.MoveTo(uids, imapFolderTo);
            }

            foreach (var message in messages)
            {
                message.FolderId = toId;
                if (uidMap != null && message.Uid > 0)
                {
                    var oldUid = new UniqueId((uint)message.Uid);
                    // A message whose old UID is not in the map keeps its old UID. For example,
                    // map {12→305} changes Uid 12 to 305 and leaves Uid 14 unchanged.
                    if (uidMap.TryGetValue(oldUid, out var newUid))
                    {
                        message.Uid = (long)newUid.Id;
                    }
                }
            }
            var data = messages.Select(x => new EmailMessageData
            {
                Id = x.Id,
                FolderId = x.FolderId,
                FolderVersion = folder.Version,
                Uid = x.Uid
            }).ToList();
            if (data.Count > 0)
            {
                // Besides the folder and version, the UID is written, so a new UID from the map
                // is stored with the moved row.
                _emailMessageRepository.SaveData(data, EmailMessageDataItems.FolderId | EmailMessageDataItems.FolderVersion | EmailMessageDataItems.Uid);
            }

            return messages.Count;
        }

        public List<EmailServer> GetServers(int customerId)
        {
            // Servers with a blank Json value are left out of the result.
            return _emailServerRepository.GetServer(customerId).Where(x => !string.IsNullOrWhiteSpace(x.Json)).ToList();
        }

        /// <summary>
        /// Links the user's own address to an account on the customer's mail server. The password
        /// is checked against the server before Save runs with IsLink set, which is the step that
        /// encrypts and stores it.
        /// </summary>
        public void SaveLink(string password, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            if (string.IsNullOrEmpty(user.Email))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54003, $"User does not have email address {user.Id}");
            }

            var defaultUserEmail = _userEmailService.GetDefaultEmail(user, null);
            // Takes the first server whose Domains value occurs in the user's address string.
            var server = _emailServerRepository
                .GetServer(user.CustomerId)
                .FirstOrDefault(x => user.Email.Contains(x.Domains));
            if (server == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54001, $"Server for customer does not setup {user.CustomerId}");
            }

            // Reuses the user's default account when one exists, so relinking overwrites its
            // password and server instead of adding a row.
            defaultUserEmail ??= new UserEmail();
            defaultUserEmail.Password = password;
            defaultUserEmail.Email = user.Email;
            defaultUserEmail.UserId = user.Id;
            defaultUserEmail.EmailServer = server;
            if (!CheckEmailCredentials(defaultUserEmail, false))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54014, "Can't link email");
            }
            Save(new SaveEmailRequest
            {
                Email = defaultUserEmail,
                User = user,
                IsLink = true
            });
        }

        /// <summary>
        /// Resolves the owning user, checks permissions, and for mail accounts validates the
        /// address and password, registers the account with the integration, and checks the
        /// credentials. The account is written to the repository only for email gateways or when
        /// IsLink is set; otherwise it is returned unsaved with its password still plain.
        /// </summary>
        public UserEmail Save(SaveEmailRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Email);

            var userEmail = request.Email;
            var user = request.User;
            var isLink = request.IsLink;

            UserEmail editEmail = null;
            User targetUser = null;
            NormalizeEmailByLogin(userEmail);
            // A zero Id means a new account. A new account with no UserId is assigned to the user
            // who owns that address, or else to the caller.
            var isNew = userEmail.Id == 0;
            if (isNew)
            {
                if (userEmail.UserId == 0)
                {
                    targetUser = _userRepository.GetByEmail(userEmail.Email);
                    if (targetUser == null)
                    {
                        targetUser = user;
                    }
                    if (targetUser != null) userEmail.UserId = targetUser.Id;
                }
                else if (user != null && userEmail.UserId == user.Id)
                {
                    targetUser = user;
                }
                else
                {
                    targetUser = _userRepository.GetByIds(new List<long> { userEmail.UserId }).FirstOrDefault();
                }
            }
            else
            {
                editEmail = _userEmailRepository.GetById(userEmail.Id);
                if (editEmail == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Email for user not found by id {userEmail.Id}");
                }

                // When editing, the stored owner wins over any UserId in the request, so an edit
                // cannot move an account to another user.
                userEmail.UserId = editEmail.UserId;
                if (user != null && userEmail.UserId == user.Id)
                {
                    targetUser = user;
                }
                else
                {
                    targetUser = _userRepository.GetByIds(new List<long> { userEmail.UserId }).FirstOrDefault();
                }
            }

            if (targetUser == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51017, $"User not found {userEmail.UserId}");
            }

            // A caller may change another user's account only as an admin of that user's customer.
            // A null caller skips this check.
            if (user != null && user.Id != userEmail.UserId && !user.IsAdmin(targetUser.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, 51006, $"User {user.Id} can not change email configuration");
            }

            // Gateway accounts are stored as given, without the password, server and integration
            // checks below.
            if (userEmail.Type == EmailType.EmailGateway)
            {
                userEmail = _userEmailRepository.Save(userEmail);

                return userEmail;
            }

            // The plain password is kept here because the one on the object is replaced by its
            // encrypted form before saving.
            var password = userEmail.Password;
            if (string.IsNullOrEmpty(userEmail.Email) || string.IsNullOrEmpty(password))
            {
                _logger.LogError("Email or password is empty Email:{EmailEmail}", userEmail.Email);
                throw new ApiException(ApiStatusCode.BadRequest, 52001, "Email or password is empty");
            }

            // The address is lowercased both before and after server normalization, because
            // NormalizeEmailByServer may rewrite it.
            userEmail.Email = userEmail.Email.ToLowerInvariantLocal();
            FillEmailServer(userEmail, targetUser, isNew, request.SkipExists);
            NormalizeEmailByServer(userEmail);
            userEmail.Email = userEmail.Email?.ToLowerInvariantLocal();
            // For a new account, this looks up an existing row by address and owner. An existing
            // row owned by someone else gives 54010.
            editEmail ??= _userEmailRepository.GetByEmail(userEmail.Email, userEmail.UserId);
            if (editEmail != null && editEmail.UserId != userEmail.UserId)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54010, "Email already linked");
            }

            var integrationType = _emailServerIntegrationService.GetIntegrationType(userEmail);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Добавление почтового аккаунта. UserId:{UserId};TargetUserId:{TargetUserId};Email:{Email};Login:{Login};ServerId:{ServerId};IntegrationType:{IntegrationType};SkipExists:{SkipExists};IsLink:{IsLink}",
                    user?.Id,
                    userEmail.UserId,
                    userEmail.Email,
                    userEmail.Login,
                    userEmail.EmailServer?.Id,
                    integrationType,
                    request.SkipExists,
                    isLink);
            }
            if (integrationType is EmailServerIntegrationType.GeniusLab or EmailServerIntegrationType.YandexMail)
            {
                // For these two integration types the login is cleared, so the address alone
                // identifies the account.
                userEmail.Login = string.Empty;
            }
            ValidateIntegrationSettings(userEmail.EmailServer);

            bool addResult;

            if (!request.SkipExists)
            {
                int errorCode;
                try
                {
                    var emailExistsStatus = EmailExistsStatus.Exists;
                    errorCode = emailExistsStatus switch
                    {
                        EmailExistsStatus.NotExists => 54021,
                        EmailExistsStatus.BadGatewayFault => 54016,
                        _ => -1,
                    };
                }
                catch (ApiException ex)
                {
                    _logger.LogError(ex, "Api exception for {EmailEmail}", userEmail.Email);
                    throw;
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogError(ex, "CheckEmailExists failed for {EmailEmail}", userEmail.Email);
                    throw new ApiException(ApiStatusCode.NotFound, 54009, "NotFoundEmailServer");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "CheckEmailExists failed for {EmailEmail}", userEmail.Email);
                    throw new ApiException(ApiStatusCode.BadRequest, 54017, $"CheckEmailExists failed for {userEmail.Email}");
                }

                // Only a positive code is an error; -1 lets the save continue.
                if (errorCode > 0)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, errorCode, "Check exists errors");
                }
            }

            try
            {
                // Any exception from the integration becomes an ApiException, with
                // InvalidOperationException mapped to 54009 and the rest to 54017. A false result
                // means the address is already registered.
                addResult = _emailServerIntegrationService.AddEmail(userEmail.Email, password, userEmail);
            }
            catch (ApiException ex)
            {
                _logger.LogError(ex, "Api exception for {EmailEmail}", userEmail.Email);
                throw;
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError(ex, "AddEmail failed for {EmailEmail}", userEmail.Email);
                throw new ApiException(ApiStatusCode.NotFound, 54009, "NotFoundEmailServer");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AddEmail failed for {Email}; ServerId:{ServerId}", userEmail.Email, userEmail.EmailServer?.Id);
                throw new ApiException(ApiStatusCode.BadRequest, 54017, "AddEmail failed for " + userEmail.Email + "; server:" + (userEmail.EmailServer?.Name ?? userEmail.EmailServer?.Id.ToString(CultureInfo.InvariantCulture)));
            }

            if (!addResult)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54021, "EmailAlreadyExists");
            }

            if (!request.SkipExists)
            {
                try
                {
                    // The credentials are checked after AddEmail, against the account the
                    // integration just set up.
                    addResult = CheckEmailCredentialsAfterIntegration(userEmail, false, integrationType);
                }
                catch (ApiException ex)
                {
                    _logger.LogError(ex, "Api exception for {EmailEmail}", userEmail.Email);
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "CheckEmailCredentials failed for {EmailEmail}", userEmail.Email);
                    throw new ApiException(ApiStatusCode.BadRequest, 54017, $"CheckEmailCredentials failed for {userEmail.Email}");
                }

                if (!addResult)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 52001, "InvalidLoginOrPassword");
                }
            }

            if (!addResult)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54021, "EmailAlreadyExists");
            }

            if (isLink)
            {
                // The password is encrypted only just before saving, after every check has used
                // the plain value.
                userEmail.Password = _cryptoStorageService.Encrypt(password);
                userEmail = _userEmailRepository.Save(userEmail);
            }

            return userEmail;
        }

        /// <summary>
        /// Stores an account that already exists on the server for its owner, encrypting the
        /// password first. With check true it is first normalized and checked by CheckExistsEmail.
        /// Saving for another user requires admin rights over that user's customer.
        /// </summary>
        public UserEmail SaveExists(UserEmail email, User user, bool check = true)
        {
            ArgumentNullException.ThrowIfNull(email);
            ArgumentNullException.ThrowIfNull(user);
            if (email.UserId == 0)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Invalid user");
            }

            if (email.UserId != user.Id)
            {
                var euser = _userService.GetByIds(new List<long> { email.UserId }).FirstOrDefault();
                if (!user.IsAdmin(euser.CustomerId))
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable);
                }
            }

            // The plain password is captured before CheckExistsEmail, which returns the same
            // object that is then encrypted and saved.
            var password = email.Password;
            if (check)
            {
                email = CheckExistsEmail(email, user);
            }
            email.Password = _cryptoStorageService.Encrypt(password);
            return _userEmailRepository.Save(email);
        }

        /// <summary>
        /// Normalizes and lowercases the address, fills in its server, and checks the account
        /// before it is linked. It fails with 54010 if the address is already linked for that user,
        /// and with 52001 if the credentials are rejected. It changes the given object in place and
        /// returns it.
        /// </summary>
        public UserEmail CheckExistsEmail(UserEmail email, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(email);

            NormalizeEmailByLogin(email);
            var password = email.Password;
            if (string.IsNullOrEmpty(email.Email) || string.IsNullOrEmpty(password))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 52001, "Email or password is empty");
            }

            email.Email = email.Email.ToLowerInvariantLocal();
            FillEmailServer(email, user, false);
            NormalizeEmailByServer(email);
            email.Email = email.Email.ToLowerInvariantLocal();
            var integrationType = _emailServerIntegrationService.GetIntegrationType(email);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Проверка существующего почтового аккаунта перед привязкой. RequestUserId:{RequestUserId};TargetUserId:{TargetUserId};Email:{Email};Login:{Login};ServerId:{ServerId};ImapServer:{ImapServer};ImapPort:{ImapPort};IntegrationType:{IntegrationType}",
                    user.Id,
                    email.UserId,
                    email.Email,
                    email.Login,
                    email.EmailServer?.Id,
                    email.EmailServer?.ImapServer,
                    email.EmailServer?.ImapPort,
                    integrationType);
            }
            // This check runs before the credential check, so an already-linked address fails
            // without contacting the server.
            var exists = _userEmailRepository.GetByEmail(email.Email, email.UserId);
            if (exists != null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54010, $"Email already linked to user {exists.UserId};{email.Email}");
            }
            if (!CheckEmailCredentials(email, false))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 52001, "InvalidLoginOrPassword");
            }
            return email;
        }
    }
}
