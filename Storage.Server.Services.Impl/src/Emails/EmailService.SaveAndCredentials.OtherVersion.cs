/*
 * Registers mail accounts for users and manages their stored passwords. Save works out the target
 * user and checks permission, then normalizes the address from the login and the mail server's
 * domains and resolves the server. It can ask the integration service whether the mailbox already
 * exists, creates it through AddEmail, and confirms an IMAP login (with a second login attempt for
 * API integrations). When linking, it encrypts the password and persists the record. SaveExists
 * and CheckExistsEmail link a mailbox that already exists on the server after an IMAP login check.
 * ChangeEmailPassword changes the password through the server integration and re-checks it, while
 * ChangeEmailPasswordLocal only rewrites the stored ciphertext. Normalization by login must run
 * before FillEmailServer, which picks the server by the address's domain, and
 * NormalizeEmailByServer must run after it, since it needs the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl.Customers;
using Storage.Server.Services.Users;
using MailKit.Security;
using Storage.Server.Common;

namespace Storage.Server.Services.Impl.Emails
{
    public sealed partial class EmailService : IEmailService
    {
        /// <summary>
        /// Returns the prepared UserEmail. The record is persisted only for SupportVirtualEmail or
        /// when request.IsLink is true; otherwise the returned entity still carries the password
        /// exactly as supplied.
        /// </summary>
        public UserEmail Save(SaveEmailRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Email);

            var email = request.Email;
            var currentUser = request.User;
            var forLink = request.IsLink;

            UserEmail userEmail = null;
            User targetUser = null;

            NormalizeEmailByLogin(email);

            // Id 0 marks a new record and resolves the owner from the request; any other Id loads
            // the stored record, and its owner takes over.
            if (email.Id == 0)
            {
                // With no UserId, the owner is whoever is already registered under this address,
                // falling back to the caller; if both are null, targetUser stays null and the
                // check below throws UserIsNotExists.
                if (email.UserId == 0)
                {
                    targetUser = _userRepository.GetByEmail(email.Email);
                    targetUser = targetUser ?? currentUser;
                    if (targetUser != null)
                        email.UserId = targetUser.Id;
                }
                else if ((currentUser != null) && (email.UserId == currentUser.Id))
                {
                    targetUser = currentUser;
                }
                else
                {
                    targetUser = _userRepository.GetByIds(new List<long> { email.UserId }).FirstOrDefault();
                }
            }
            else
            {
                userEmail = _userEmailRepository.GetById(email.Id);

                if (userEmail == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Email for user not found by id {email.Id}");
                }

                // The stored owner overrides the request's UserId, so changing UserId in the
                // request cannot move an existing record to another user.
                email.UserId = userEmail.UserId;

                if ((currentUser != null) && email.UserId == currentUser.Id)
                {
                    targetUser = currentUser;
                }
                else
                {
                    targetUser = _userRepository.GetByIds(new List<long> { email.UserId }).FirstOrDefault();
                }
            }

            if (targetUser == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.UserIsNotExists, $"User not found {email.UserId}");
            }


            // Editing another user's mailbox needs admin rights over that user's customer; when no
            // caller is given, this check does not apply.
            if ((currentUser != null) && (currentUser.Id != email.UserId) && !currentUser.IsAdmin(targetUser.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, Storage.Server.Common.LocalizationErrors.ApiErrors.EmailAccessDenied, $"User {currentUser.Id} can not change email configuration");
            }


            // Support virtual emails are saved as they are, with no address, password, server or
            // integration checks.
            if (email.Type == EmailType.SupportVirtualEmail)
            {
                email = _userEmailRepository.Save(email);
                return email;
            }

            // Read before encryption, because the existence check, AddEmail and the IMAP check all
            // need the plain text.
            var password = email.Password;

            if (string.IsNullOrEmpty(email.Email) || string.IsNullOrEmpty(password))
            {
                _logger.LogError("Email or password is empty Email:{EmailEmail}", email.Email);
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.InvalidLoginOrPassword, "Email or password is empty");
            }

            // Lowercased before FillEmailServer, so domain matching and repository lookups see one
            // casing.
            email.Email = email.Email.ToLowerInvariantLocal();


            FillEmailServer(email, targetUser);
            NormalizeEmailByServer(email);
            // Lowercased again because NormalizeEmailByServer may replace the address with the
            // login or build it from a server domain, and either can bring back upper case.
            email.Email = email.Email?.ToLowerInvariantLocal();


            // For new records, looks for an existing record with this address for the resolved
            // owner; for loaded records the entity from GetById is kept.
            if (userEmail == null)
            {
                userEmail = _userEmailRepository.GetByEmail(email.Email, email.UserId);
            }

            // A record owned by someone other than the resolved owner blocks the save with
            // EmailAlreadyLinked.
            if ((userEmail != null) && (userEmail.UserId != email.UserId))
            {
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.EmailAlreadyLinked, "Email already linked");
            }

            var integrationType = _emailServerIntegrationService.GetIntegrationType(email);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Добавление почтового аккаунта. UserId:{UserId};TargetUserId:{TargetUserId};Email:{Email};Login:{Login};ServerId:{ServerId};IntegrationType:{IntegrationType};SkipExists:{SkipExists};IsLink:{IsLink}",
                    currentUser?.Id, email.UserId, email.Email, email.Login, email.EmailServer?.Id, integrationType, request.SkipExists, forLink);
            }

            // Domain and GWS integrations get an empty login before the integration service sees
            // the entity in the existence check and AddEmail.
            if (integrationType == EmailServerIntegrationType.DomainSettings || integrationType == EmailServerIntegrationType.GwsSettings)
            {
                email.Login = string.Empty;
            }

            ValidateIntegrationSettings(email.EmailServer);
            
            // SkipExists bypasses both the existence pre-check and the IMAP check after
            // integration; AddEmail still runs.
            if (!request.SkipExists)
            {
                EmailExistsStatus existsStatus;

                // Errors map as follows: an ApiException is logged and rethrown unchanged, an
                // InvalidOperationException becomes NotFound with NotFoundEmailServer, and
                // anything else becomes BadRequest with CustomApiError. The AddEmail call below
                // uses the same mapping.
                try
                {
                    existsStatus = _emailServerIntegrationService.CheckEmailExists(email, password);
                }
                catch (ApiException apiException)
                {
                    _logger.LogError(apiException, "Api exception for {EmailEmail}", email.Email);
                    throw;
                }
                catch (InvalidOperationException exception)
                {
                    _logger.LogError(exception, "CheckEmailExists failed for {EmailEmail}", email.Email);
                    throw new ApiException(ApiStatusCode.NotFound, Storage.Server.Common.LocalizationErrors.ApiErrors.NotFoundEmailServer, "NotFoundEmailServer");
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "CheckEmailExists failed for {EmailEmail}", email.Email);
                    throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.CustomApiError, $"CheckEmailExists failed for {email.Email}");
                }

                // Exists maps to EmailAlreadyExists and SendAsWarning to a fixed code. Every other
                // status maps to -1, which fails the "> 0" test and lets the save continue.
                var errorCode = existsStatus switch
                {
                    EmailExistsStatus.Exists => Storage.Server.Common.LocalizationErrors.ApiErrors.EmailAlreadyExists,
                    EmailExistsStatus.SendAsWarning => 54016,
                    _ => -1
                };

                if (errorCode > 0)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, errorCode, "Check exists errors");
                }
            }


            bool result;

            try
            {
                // Creates the mailbox on the server; a false result is reported as
                // EmailAlreadyExists.
                result = _emailServerIntegrationService.AddEmail(email.Email, password, email);
            }
            catch (ApiException apiException)
            {
                _logger.LogError(apiException, "Api exception for {EmailEmail}", email.Email);
                throw;
            }
            catch (InvalidOperationException exception)
            {
                _logger.LogError(exception, "AddEmail failed for {EmailEmail}", email.Email);
                throw new ApiException(ApiStatusCode.NotFound, Storage.Server.Common.LocalizationErrors.ApiErrors.NotFoundEmailServer, "NotFoundEmailServer");
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "AddEmail failed for {Email}; ServerId:{ServerId}", email.Email, email.EmailServer?.Id);
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.CustomApiError, $"AddEmail failed for {email.Email}; server:{email.EmailServer?.Name ?? email.EmailServer?.Id.ToString()}");
            }

            if (!result)
            {
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.EmailAlreadyExists, "EmailAlreadyExists");
            }

            if (!request.SkipExists)
            {
                try
                {
                    // Passes decryptPassword false because the entity still holds the plain
                    // password; it is encrypted only when linking, further down.
                    result = CheckEmailCredentialsAfterIntegration(email, false, integrationType);
                }
                catch (ApiException apiException)
                {
                    _logger.LogError(apiException, "Api exception for {EmailEmail}", email.Email);
                    throw;
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "CheckEmailCredentials failed for {EmailEmail}", email.Email);
                    throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.CustomApiError, $"CheckEmailCredentials failed for {email.Email}");
                }

                if (!result)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.InvalidLoginOrPassword, "InvalidLoginOrPassword");
                }
            }

            if (!result)
            {
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.EmailAlreadyExists, "EmailAlreadyExists");
            }

            // Only linked accounts are stored. The password is encrypted first, and the
            // repository's returned entity becomes the result.
            if (forLink)
            {
                email.Password = _cryptoStorageService.Encrypt(password);
                email = _userEmailRepository.Save(email);
            }

            return email;
        }

        /// <summary>
        /// With check false, no normalization, server lookup, duplicate check or IMAP login
        /// happens; the password is still encrypted and the record saved.
        /// </summary>
        public UserEmail SaveExists(UserEmail email, User user, bool check = true)
        {
            ArgumentNullException.ThrowIfNull(email);
            ArgumentNullException.ThrowIfNull(user);

            // Unlike Save, the owner must already be set; there is no lookup by address.
            if (email.UserId == 0)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Invalid user");
            }

            if (email.UserId != user.Id)
            {
                // Admin rights are checked against the customer of the mailbox owner, not the
                // caller's own customer.
                var emailUser = _userService.GetByIds(new List<long> { email.UserId }).FirstOrDefault();

                if (!user.IsAdmin(emailUser.CustomerId))
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable);
                }
            }

            // Captured before the check, which logs in with the plain password, and encrypted only
            // afterwards for storage.
            var password = email.Password;

            if (check)
                email = CheckExistsEmail(email, user);

            email.Password = _cryptoStorageService.Encrypt(password);

            return _userEmailRepository.Save(email);
        }

        /// <summary>
        /// Normalizes and resolves the server as Save does, but rejects any existing record for the
        /// address and owner. It then verifies the login directly over IMAP without the integration
        /// service.
        /// </summary>
        public UserEmail CheckExistsEmail(UserEmail email, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            NormalizeEmailByLogin(email);

            var password = email.Password;

            if (string.IsNullOrEmpty(email.Email) || string.IsNullOrEmpty(password))
            {
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.InvalidLoginOrPassword, "Email or password is empty");
            }

            email.Email = email.Email.ToLowerInvariantLocal();

            // When email.UserId differs from user.Id, FillEmailServer loads the owner and searches
            // servers in the owner's customer.
            FillEmailServer(email, user);
            NormalizeEmailByServer(email);
            email.Email = email.Email.ToLowerInvariantLocal();

            var integrationType = _emailServerIntegrationService.GetIntegrationType(email);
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

            // Any record found here throws, including one for the same user, since this path only
            // links new records.
            var linkedEmail = _userEmailRepository.GetByEmail(email.Email, email.UserId);

            if (linkedEmail != null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.EmailAlreadyLinked, $"Email already linked to user {linkedEmail.UserId};{email.Email}");
            }

            // Uses a plain-password IMAP login; an authentication failure becomes
            // InvalidLoginOrPassword, and other errors propagate from CheckEmailCredentials.
            if (!CheckEmailCredentials(email))
            {
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.InvalidLoginOrPassword, "InvalidLoginOrPassword");
            }

            return email;
        }

        /// <summary>
        /// Opens an IMAP client and disposes it at once; getting a client counts as a successful
        /// login. A MailKit AuthenticationException yields false, while any other failure, such as
        /// a connection error, throws InternalServerError instead of returning false.
        /// </summary>
        private bool CheckEmailCredentials(UserEmail email, bool decryptPassword = false)
        {
            var check = true;

            // Called without a user: if the server has to be found by domain, email.UserId must be
            // non-zero. Example: UserId 0 gives targetUser = user = null, so UserIsNotExists is
            // thrown. A server with an Id is always reloaded from the repository.
            FillEmailServer(email);
            // Computed only for the log lines; the client request gets the whole entity.
            var imapLogin = _saslMechanismProvider.GetEmailLogin(email.EmailServer.ImapLoginType, email);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Проверка IMAP-авторизации почтового аккаунта. UserId:{UserId};Email:{Email};Login:{Login};ServerId:{ServerId};ImapServer:{ImapServer};ImapPort:{ImapPort};ImapLoginType:{ImapLoginType};DecryptPassword:{DecryptPassword}",
                    email.UserId,
                    email.Email,
                    imapLogin,
                    email.EmailServer?.Id,
                    email.EmailServer?.ImapServer,
                    email.EmailServer?.ImapPort,
                    email.EmailServer?.ImapLoginType,
                    decryptPassword);
            }

            try
            {
                using (_imapServiceProvider.GetNewImapClient(new OpenImapRequest
                {
                    Email = email,
                    Decrypt = decryptPassword,
                    Timeout = 20_000,
                }))
                {
                }
            }
            catch (AuthenticationException exception)
            {
                _logger.LogWarning(
                    exception,
                    "Ошибка IMAP-авторизации. UserId:{UserId};Email:{Email};Login:{Login};ServerId:{ServerId};ImapServer:{ImapServer};ImapPort:{ImapPort};ImapLoginType:{ImapLoginType}",
                    email.UserId,
                    email.Email,
                    imapLogin,
                    email.EmailServer?.Id,
                    email.EmailServer?.ImapServer,
                    email.EmailServer?.ImapPort,
                    email.EmailServer?.ImapLoginType);
                check = false;
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "Ошибка проверки IMAP-авторизации. UserId:{UserId};Email:{Email};Login:{Login};ServerId:{ServerId};ImapServer:{ImapServer};ImapPort:{ImapPort};ImapLoginType:{ImapLoginType};Message:{Message}",
                    email.UserId,
                    email.Email,
                    imapLogin,
                    email.EmailServer?.Id,
                    email.EmailServer?.ImapServer,
                    email.EmailServer?.ImapPort,
                    email.EmailServer?.ImapLoginType,
                    exception.Message);
                throw new ApiException(ApiStatusCode.InternalServerError, Storage.Server.Common.LocalizationErrors.ApiErrors.CustomApiError, "CheckEmailCredentials");
            }

            return check;
        }

        /// <summary>
        /// Only ApiSettings integrations with a non-blank explicit login get a second attempt. It
        /// runs when the first check returns false or throws an ApiException whose code is
        /// InvalidLoginOrPassword; other exceptions propagate.
        /// </summary>
        private bool CheckEmailCredentialsAfterIntegration(UserEmail email, bool decryptPassword, EmailServerIntegrationType integrationType)
        {
            bool result;

            try
            {
                result = CheckEmailCredentials(email, decryptPassword);
            }
            catch (ApiException apiException) when (CanTryApiImapFallback(email, integrationType) && apiException.ErrorCodes == Storage.Server.Common.LocalizationErrors.ApiErrors.InvalidLoginOrPassword)
            {
                return CheckEmailCredentialsWithServerLogin(email, decryptPassword);
            }

            // A success, or a failure with no fallback allowed, is returned as it is.
            if (result || !CanTryApiImapFallback(email, integrationType))
            {
                return result;
            }

            return CheckEmailCredentialsWithServerLogin(email, decryptPassword);
        }

        /// <summary>
        /// Retries the IMAP login without the explicit login, on a copy so that a failed retry
        /// leaves the caller's entity unchanged.
        /// </summary>
        private bool CheckEmailCredentialsWithServerLogin(UserEmail email, bool decryptPassword)
        {
            var originalLogin = email.Login;
            var serverLogin = GetEmailLoginByServerSettings(email);

            if (string.IsNullOrWhiteSpace(serverLogin) ||
                string.Equals(originalLogin, serverLogin, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            _logger.LogWarning(
                "IMAP-авторизация API-ящика не прошла с явным логином, пробуем логин по настройкам сервера. UserId:{UserId};Email:{Email};OriginalLogin:{OriginalLogin};ServerLogin:{ServerLogin};ServerId:{ServerId};ImapLoginType:{ImapLoginType}",
                email.UserId,
                email.Email,
                originalLogin,
                serverLogin,
                email.EmailServer?.Id,
                email.EmailServer?.ImapLoginType);

            var fallbackEmail = CreateEmailCredentialsFallback(email);
            var result = CheckEmailCredentials(fallbackEmail, decryptPassword);

            if (result)
            {
                // After the retry succeeds, the explicit login is cleared on the original entity,
                // so the saved record has no explicit login.
                email.Login = null;
            }

            return result;
        }

        private static bool CanTryApiImapFallback(UserEmail email, EmailServerIntegrationType integrationType)
        {
            // Null-tolerant, so a null email simply disables the fallback.
            return integrationType == EmailServerIntegrationType.ApiSettings && !string.IsNullOrWhiteSpace(email?.Login);
        }

        /// <summary>
        /// The copy shares the EmailServer and Parent references with the source. FillEmailServer
        /// inside CheckEmailCredentials reassigns only the copy's EmailServer.
        /// </summary>
        private static UserEmail CreateEmailCredentialsFallback(UserEmail email)
        {
            return new UserEmail
            {
                Id = email.Id,
                Email = email.Email,
                Login = null,
                Name = email.Name,
                Password = email.Password,
                UserId = email.UserId,
                EmailServer = email.EmailServer,
                AccessType = email.AccessType,
                Type = email.Type,
                Parent = email.Parent,
                ParentId = email.ParentId,
                EmailOrigin = email.EmailOrigin,
            };
        }

        /// <summary>
        /// For servers using the Login type, the login is the part before '@'; an address without
        /// '@' is returned whole. Other types use the full address.
        /// </summary>
        private static string GetEmailLoginByServerSettings(UserEmail email)
        {
            if (email?.EmailServer?.ImapLoginType == EmailLoginType.Login)
            {
                return email.Email?.Split("@").FirstOrDefault();
            }

            return email?.Email;
        }

        /// <summary>
        /// A login that is a valid address and differs from Email, ignoring case, replaces Email; a
        /// blank Email is also replaced. Both values are trimmed first, even when nothing else
        /// changes.
        /// </summary>
        private void NormalizeEmailByLogin(UserEmail email)
        {
            if (email == null)
            {
                return;
            }

            email.Email = email.Email?.Trim();
            email.Login = email.Login?.Trim();

            if (!string.IsNullOrWhiteSpace(email.Login) && StringHelper.IsValidEmail(email.Login) &&
                (string.IsNullOrWhiteSpace(email.Email) || !string.Equals(email.Email, email.Login, StringComparison.InvariantCultureIgnoreCase)))
            {
                _logger.LogInformation("Нормализация email по логину. Email:{Email};Login:{Login}", email.Email, email.Login);
                email.Email = email.Login;
            }
        }

        /// <summary>
        /// A valid address is swapped for the login only when the address's domain does not belong
        /// to the server but the login's domain does. Otherwise, an address is built from a local
        /// part and the server's single domain.
        /// </summary>
        private void NormalizeEmailByServer(UserEmail email)
        {
            if (email?.EmailServer == null)
            {
                return;
            }

            var server = email.EmailServer;

            if (!string.IsNullOrWhiteSpace(email.Email) && StringHelper.IsValidEmail(email.Email))
            {
                if (!IsDomainAllowedForServer(email.Email, server) &&
                    !string.IsNullOrWhiteSpace(email.Login) && StringHelper.IsValidEmail(email.Login) && IsDomainAllowedForServer(email.Login, server))
                {
                    _logger.LogInformation("Домен email не соответствует серверу, берём домен из логина. Email:{Email};Login:{Login};ServerId:{ServerId}", email.Email, email.Login, server.Id);
                    email.Email = email.Login;
                }

                // Returns here whenever Email is a valid address, so the build-from-local-part
                // path runs only for blank or invalid addresses.
                return;
            }

            var localPart = GetLocalPart(email);

            if (string.IsNullOrWhiteSpace(localPart))
            {
                return;
            }

            var domain = GetSingleServerDomain(server);

            if (string.IsNullOrWhiteSpace(domain))
            {
                return;
            }

            _logger.LogInformation("Собираем email из локальной части и домена сервера. Local:{Local};Domain:{Domain};ServerId:{ServerId}", localPart, domain, server.Id);
            email.Email = localPart + "@" + domain;
        }

        /// <summary>
        /// Prefers the login over the address. Only values without '@' count as a local part;
        /// otherwise null is returned and no address is built.
        /// </summary>
        private static string GetLocalPart(UserEmail email)
        {
            if (email == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(email.Login) && !email.Login.Contains("@"))
            {
                return email.Login.Trim();
            }

            if (!string.IsNullOrWhiteSpace(email.Email) && !email.Email.Contains("@"))
            {
                return email.Email.Trim();
            }

            return null;
        }

        /// <summary>
        /// The domain is the text matched by _domainRegex. It is first compared with the server's
        /// comma-separated Domains, ignoring case, then with whichever server the domains service
        /// maps it to, by Id.
        /// </summary>
        private bool IsDomainAllowedForServer(string email, EmailServer server)
        {
            if (server == null || string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            var domainMatch = _domainRegex.Match(email);

            if (!domainMatch.Success)
            {
                return false;
            }

            var domain = domainMatch.Value;

            if (!string.IsNullOrWhiteSpace(server.Domains) &&
                server.Domains.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Any(x => x.Equals(domain, StringComparison.InvariantCultureIgnoreCase)))
            {
                return true;
            }

            var serverByDomain = _emailDomainsService.GetEmailServer(domain);
            return serverByDomain != null && serverByDomain.Id == server.Id;
        }

        /// <summary>
        /// Combines inline Domains with the stored domain records and removes duplicates, ignoring
        /// case. Example: "Example.com, example.com" plus a record "example.com" leaves one entry,
        /// "Example.com", which Distinct keeps as the first seen. Two different domains give null,
        /// so no address is built.
        /// </summary>
        private string GetSingleServerDomain(EmailServer server)
        {
            if (server == null)
            {
                return null;
            }

            var domains = new List<string>();

            if (!string.IsNullOrWhiteSpace(server.Domains))
            {
                domains.AddRange(server.Domains
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            var emailDomains = _emailDomainsService.GetEmailDomains(server.Id, server.CustomerId);

            if (emailDomains != null)
            {
                domains.AddRange(emailDomains
                    .Select(x => x.Domain?.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            var uniqueDomains = domains.Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();

            return uniqueDomains.Count == 1 ? uniqueDomains[0] : null;
        }

        /// <summary>
        /// Leaves the entity's EmailServer set or throws. Without a server Id, the server is found
        /// by the address's domain within the owner's customer; with an Id, it is reloaded by that
        /// Id.
        /// </summary>
        private void FillEmailServer(UserEmail email, User user = null)
        {
            if (email.EmailServer == null || email.EmailServer.Id == 0)
            {
                // The owner is loaded only when UserId is set and differs from the passed user;
                // otherwise the passed user, possibly null, is used.
                var targetUser = email.UserId != 0 && user?.Id != email.UserId
                    ? _userService.GetByIds(new List<long> { email.UserId }).FirstOrDefault()
                    : user;

                if (targetUser == null)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.UserIsNotExists, "UserIsNotExists");
                }

                var server = FindServerByDomain(email.Email, targetUser.CustomerId);

                if (server != null)
                {
                    email.EmailServer = server;
                }
                else
                {
                    throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.NotFoundEmailServer, "Not found server for email");
                }
            }
            else
            {
                email.EmailServer = _emailServerRepository.Get(email.EmailServer.Id);
            }
        }

        /// <summary>
        /// Servers from GetServers are tried in order, and the first whose domain list contains the
        /// address's domain wins. API integrations fetch their domains through the integration
        /// service, while others use the inline Domains. With no match, the domains service's
        /// mapping is returned, or null.
        /// </summary>
        public EmailServer FindServerByDomain(string email, int customerId)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return null;
            }

            var domain = _domainRegex.Match(email).Value;

            foreach (var server in GetServers(customerId))
            {
                var settings = server.GetEmailServerIntegrationSettings();
                var allDomains = new List<string>();

                if (settings != null && settings.Type == EmailServerIntegrationType.ApiSettings)
                {
                    allDomains.AddRange(_emailServerIntegrationService.GetAllDomains(1000, 0, string.Empty, server.Id, server.CustomerId));
                }
                else
                {
                    var domains = server.Domains?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(z => z.Trim()).ToList();

                    if (domains.FastAny())
                    {
                        allDomains.AddRange(domains);
                    }
                }

                if (allDomains.FastAny(x => x.Equals(domain, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return server;
                }
            }

            return _emailDomainsService.GetEmailServer(domain);
        }

        /// <summary>
        /// Super admins skip the ownership check and the old-password check. Everyone else must own
        /// the mailbox and log in with request.Password, tried in plain text.
        /// </summary>
        public void ChangeEmailPassword(ChangeEmailPasswordRequest request, User user)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(user);

            var email = _userEmailRepository.GetById(request.EmailId);

            if (email == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.EmailNotExists, "Email is not exists");
            }

            var admin = user.IsSuperAdmin();

            if (!admin && email.UserId != user.Id)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, Storage.Server.Common.LocalizationErrors.ApiErrors.EmailAccessDenied, "Don't have rights to " + email.Email);
            }

            email.Password = request.Password;
            if (!admin && !CheckEmailCredentials(email))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, Storage.Server.Common.LocalizationErrors.ApiErrors.InvalidLoginOrPassword, "Incorrect email password for " + email.Email);
            }

            // The entity holds the encrypted new password from here on, while the integration
            // receives the plain one.
            email.Password = _cryptoStorageService.Encrypt(request.NewPassword);
            var result = false;

            if (_emailServerIntegrationService.HasIntegrationSetup(email))
            {
                try
                {
                    result = _emailServerIntegrationService.ChangePassword(request.NewPassword, email);
                }
                catch (Exception exception)
                {
                    // Exceptions are only logged; result stays false, and the check below reports
                    // them as CustomApiError.
                    _logger.LogError(exception, "{EMessage}", exception.Message);
                }

                if (!result)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.CustomApiError, "ChangePassword");
                }
            }
            else
            {
                _logger.LogWarning("SSH integration is not setup for user: {EmailUserId}", email.UserId);
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.NotSetSshIntegration, "SetupEmailSshIntegration");
            }

            // Passes decryptPassword true because Password is now ciphertext. The record is saved
            // only after this login with the new password succeeds.
            if (!CheckEmailCredentials(email, true))
            {
                throw new ApiException(ApiStatusCode.BadRequest, Storage.Server.Common.LocalizationErrors.ApiErrors.CanNotChangePassword, "Can't change password for " + email.Email);
            }

            _userEmailRepository.Save(email);
        }

        /// <summary>
        /// Encrypts once and reuses the ciphertext for every entry, with no server change or login
        /// check. Each entry is saved separately, so a failure partway leaves earlier entries
        /// updated; an empty list saves nothing.
        /// </summary>
        public void ChangeEmailPasswordLocal(List<UserEmail> emails, string password)
        {
            ArgumentNullException.ThrowIfNull(emails);

            var newPassword = _cryptoStorageService.Encrypt(password);

            foreach (var email in emails)
            {
                email.Password = newPassword;
                _userEmailRepository.Save(email);
            }
        }

    }
}
