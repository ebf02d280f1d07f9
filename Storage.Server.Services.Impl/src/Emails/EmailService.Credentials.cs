/*
 * Verifies and normalizes a user's mailbox credentials and address, and changes its password and
 * address. Credential checks go through FillEmailServer, which picks the mail server by reloading
 * an assigned server or by a domain lookup in FindServerByDomain. They then open an IMAP client:
 * an authentication failure yields false, and any other failure becomes an ApiException. For
 * mailboxes on API-integrated servers that have an explicit login, a failed check is retried once
 * with a copy whose login is cleared. ChangeEmailPassword and ChangeEmail send the change to the
 * server integration first and save to the repository only after it succeeds, while
 * ChangeEmailPasswordLocal just stores the encrypted password. The remaining methods validate
 * integration settings JSON, check rights, and prepare folder search and cleanup requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Bsa.Search.Core.Rest;
using Bsa.Msa.RabbitMq.Core.Configuration;
using Bsa.Msa.RabbitMq.Core.Producing;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Logging;
using MimeKit;
using Newtonsoft.Json;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;
using MailKit.Security;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Entities.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Impl.Customers;
using Storage.Server.Services.Impl.Files;
using Storage.Server.Services.Impl.Users;

namespace Storage.Server.Services.Impl.Emails
{
    public sealed partial class EmailService : IEmailService
    {
        /// <summary>
        /// Returns true when an IMAP client can be opened for the mailbox, and false only on a
        /// MailKit AuthenticationException. Any other failure is logged and rethrown as an
        /// ApiException with EmailSshAuthError. Server resolution and the login lookup run before
        /// the try, so their exceptions propagate unchanged, for example a missing owner or server
        /// from FillEmailServer.
        /// </summary>
        private bool CheckEmailCredentials(UserEmail email, bool decryptPassword)
        {
            var success = true;

             // Mutates email.EmailServer: an assigned server with a nonzero Id is reloaded,
             // otherwise one is found by domain. The login lookup below needs ImapLoginType from
             // it.
             FillEmailServer(email);

            // The login is computed only for the log messages; the client request gets the whole
            // mailbox object.
            var login = _saslMechanismProvider.GetEmailLogin(email.EmailServer.ImapLoginType, email);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Проверка IMAP-авторизации почтового аккаунта. UserId:{UserId};Email:{Email};Login:{Login};ServerId:{ServerId};ImapServer:{ImapServer};ImapPort:{ImapPort};ImapLoginType:{ImapLoginType};DecryptPassword:{DecryptPassword}", email.UserId, email.Email, login, email.EmailServer?.Id, email.EmailServer?.ImapServer, email.EmailServer?.ImapPort, email.EmailServer?.ImapLoginType, decryptPassword);
            }

            try
            {
                // The client is disposed as soon as it is created, so creating it either succeeds
                // or throws, and that alone decides the result. Decrypt tells the provider whether
                // Password holds the stored encrypted value or plain text.
                using var client = _imapServiceProvider.GetNewImapClient(new OpenImapRequest
                {
                    Email = email, Decrypt = decryptPassword, Timeout = 20000, SkipAuthTracking = true
                });
            }
            catch (AuthenticationException ex)
            {
                _logger.LogWarning(ex, "Ошибка IMAP-авторизации. UserId:{UserId};Email:{Email};Login:{Login};ServerId:{ServerId};ImapServer:{ImapServer};ImapPort:{ImapPort};ImapLoginType:{ImapLoginType}", email.UserId, email.Email, login, email.EmailServer?.Id, email.EmailServer?.ImapServer, email.EmailServer?.ImapPort, email.EmailServer?.ImapLoginType);
                // Wrong credentials are an expected outcome, so they are reported as false rather
                // than as an exception.
                success = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка проверки IMAP-авторизации. UserId:{UserId};Email:{Email};Login:{Login};ServerId:{ServerId};ImapServer:{ImapServer};ImapPort:{ImapPort};ImapLoginType:{ImapLoginType};Message:{Message}", email.UserId, email.Email, login, email.EmailServer?.Id, email.EmailServer?.ImapServer, email.EmailServer?.ImapPort, email.EmailServer?.ImapLoginType, ex.Message);

                throw new ApiException(ApiStatusCode.ServerError, ManageEmailRules.EmailSshAuthError, "CheckEmailCredentials");
            }
            
            return success;
        }

        /// <summary>
        /// Runs the normal check and retries with the server-derived login for API-integrated
        /// mailboxes with an explicit Login. The retry happens in two cases: the check throws an
        /// ApiException with error code 52001, or it returns false. Other exceptions, and failures
        /// of mailboxes that don't qualify, reach the caller as they are.
        /// </summary>
        private bool CheckEmailCredentialsAfterIntegration(UserEmail email, bool decryptPassword, EmailServerIntegrationType integrationType)
        {
            bool success;
            try
            {
                success = CheckEmailCredentials(email, decryptPassword);
            }
            catch (ApiException ex) when (CanTryApiImapFallback(email, integrationType) && ex.ErrorCodes == 52001)
            {
                return CheckEmailCredentialsWithServerLogin(email, decryptPassword);
            }

            if (success || !CanTryApiImapFallback(email, integrationType))
            {
                return success;
            }

            return CheckEmailCredentialsWithServerLogin(email, decryptPassword);
        }

        private bool CheckEmailCredentialsWithServerLogin(UserEmail email, bool decryptPassword)
        {
            var originalLogin = email.Login;
            var serverLogin = GetEmailLoginByServerSettings(email);
            if (string.IsNullOrWhiteSpace(serverLogin) ||
                string.Equals(originalLogin, serverLogin, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            _logger.LogWarning("IMAP-авторизация API-ящика не прошла с явным логином, пробуем логин по настройкам сервера. UserId:{UserId};Email:{Email};OriginalLogin:{OriginalLogin};ServerLogin:{ServerLogin};ServerId:{ServerId};ImapLoginType:{ImapLoginType}", email.UserId, email.Email, originalLogin, serverLogin, email.EmailServer?.Id, email.EmailServer?.ImapLoginType);

            var checkEmail = CreateEmailCredentialsFallback(email);
            var success = CheckEmailCredentials(checkEmail, decryptPassword);

            if (success)
            {
                // On success the caller's object also drops its explicit login, so it matches the
                // copy that authenticated.
                email.Login = null;
            }

            return success;
        }

        /// <summary>
        /// Only API integration with a non-blank Login qualifies; a null mailbox does not.
        /// </summary>
        private static bool CanTryApiImapFallback(UserEmail email, EmailServerIntegrationType integrationType)
        {
            return integrationType == EmailServerIntegrationType.Api &&
                   !string.IsNullOrWhiteSpace(email?.Login);
        }

        /// <summary>
        /// Fields not listed here keep their defaults in the copy.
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
                EmailOrigin = email.EmailOrigin
            };
        }

        private static string GetEmailLoginByServerSettings(UserEmail email)
        {
            if (email == null)
            {
                return null;
            }

            if (email.EmailServer?.ImapLoginType == EmailLoginType.Login)
            {
                return email.Email?.Split("@").FirstOrDefault();
            }

            return email.Email;
        }

        private void NormalizeEmailByLogin(UserEmail email)
        {
            if (email == null)
            {
                return;
            }

            // Trimming comes before every early return, so even a mailbox that is otherwise left
            // alone is trimmed.
            email.Email = email.Email?.Trim();
            email.Login = email.Login?.Trim();

            if (string.IsNullOrWhiteSpace(email.Login))
            {
                return;
            }

            if (!email.Login.IsValidEmail())
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(email.Email) && email.Email.IsValidEmail())
            {
                return;
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Нормализация email по логину. Email:{Email};Login:{Login}", email.Email, email.Login);
            }

            email.Email = email.Login;
        }

        private void NormalizeEmailByServer(UserEmail email)
        {
            if (email?.EmailServer == null)
            {
                return;
            }

            var server = email.EmailServer;

            if (!string.IsNullOrWhiteSpace(email.Email) && email.Email.IsValidEmail())
            {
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

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Собираем email из локальной части и домена сервера. Local:{Local};Domain:{Domain};ServerId:{ServerId}", localPart, domain, server.Id);
            }

            email.Email = $"{localPart}@{domain}";
        }

        /// <summary>
        /// Prefers Login over Email and accepts a value only when it has no '@'. A Login "ivan@x"
        /// is skipped, and an Email "ivan" is used instead.
        /// </summary>
        private static string GetLocalPart(UserEmail email)
        {
            if (email == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(email.Login) && !email.Login.Contains('@'))
            {
                return email.Login.Trim();
            }

            if (!string.IsNullOrWhiteSpace(email.Email) && !email.Email.Contains('@'))
            {
                return email.Email.Trim();
            }

            return null;
        }

        /// <summary>
        /// Merges the comma-separated Domains field with the domains from the domains service,
        /// drops blanks and deduplicates ignoring case. Only a single distinct domain is returned:
        /// "Example.com, example.com" yields "Example.com", while "a.com,b.com" yields null.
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
                    .Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            var serverDomains = _emailDomainsService.GetEmailDomains(server.Id, server.CustomerId);
            if (serverDomains != null)
            {
                domains.AddRange(serverDomains
                    .Select(x => x.Domain?.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            var distinctDomains = domains.Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            if (distinctDomains.Count == 1)
            {
                return distinctDomains[0];
            }

            return null;
        }

        /// <summary>
        /// Assigns the mail server to the mailbox. The owner is the passed user when UserId is 0 or
        /// equals user.Id; otherwise it is loaded by UserId. No owner means BadRequest. Servers are
        /// then searched by the address's domain within the owner's customer.
        /// </summary>
        private void FillEmailServer(UserEmail email, User user = null, bool isNew = false, bool skipExists = true)
        {
            // A server that already has an Id is replaced by the repository copy, so the rest of
            // the code works with the stored settings rather than the fields the caller filled in.
            if (email.EmailServer != null && email.EmailServer.Id != 0)
            {
                email.EmailServer = _emailServerRepository.Get(email.EmailServer.Id);
                return;
            }

            var emailOwner = email.UserId == 0 || user?.Id == email.UserId ? user : _userService.GetByIds(new List<long>() {email.UserId}, false).FirstOrDefault();
            if (emailOwner == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, IncomingEmailsRules.UserIsNotExists, "UserIsNotExists");
            }

            var servers = FindServerByDomain(email.Email, emailOwner.CustomerId);

            var server = servers.FirstOrDefault();

            // For a new mailbox with several candidate servers, each is tried in order. A
            // candidate must report the address as existing and, when skipExists is false, also
            // accept the credentials without decryption. The first one that passes stays assigned;
            // failures and exceptions move on to the next. The nested CheckEmailCredentials calls
            // FillEmailServer again, which reloads the candidate by Id when that Id is nonzero.
            if (isNew && servers.Count > 1)
            {
                foreach (var serverItem in servers)
                {
                    try
                    {
                        email.EmailServer = serverItem;

                        if (_emailServerIntegrationService.CheckEmailExists(email) != EmailExistsStatus.Exists)
                        {
                            continue;
                        }

                        if (!skipExists && !CheckEmailCredentials(email, false))
                        {
                            continue;
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Попытка подключится к серверу {Server};{Email}", serverItem.Id, email.Email);
                    }
                }
            }
            // When no candidate passed, or probing did not run, the first candidate is used and
            // overwrites whatever the loop left in EmailServer.
            if (server != null)
            {
                email.EmailServer = server;
                return;
            }

            throw new ApiException(ApiStatusCode.BadRequest, IncomingEmailsRules.NotFoundServer, "Not found server for email");
        }

        /// <summary>
        /// Returns the first server in GetServers order whose domains contain the address's domain
        /// ignoring case, as a single-element list. API-integrated servers take their domains from
        /// the integration service, and others from their comma-separated Domains field. If none
        /// matches, the domains service decides. Blank input returns null.
        /// </summary>
        public ICollection<EmailServer> FindServerByDomain(string email, int customerId)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return null;
            }

            var domain = _domainRegex.Match(email).Value;

            foreach (var server in GetServers(customerId))
            {
                var integrationSettings = server.GetEmailServerIntegrationSettings();
                var domains = new List<string>();
                // A failure to load API domains is logged; that server then can't match, and the
                // search goes on with the next one.
                if (integrationSettings != null && integrationSettings.Type == EmailServerIntegrationType.Api)
                {
                    try
                    {
                        var dmns = _emailServerIntegrationService.GetAllDomains(1000, 0, string.Empty, server.Id, server.CustomerId);
                        domains.AddRange(dmns);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Can not load domains {EmailServerId}", server.Id);
                    }
                }
                else
                {
                    var sslDomains = server.Domains?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(z => z.Trim())
                        .ToList();
                    if (sslDomains.FastAny())
                    {
                        domains.AddRange(sslDomains);
                    }
                }

                if (domains.Where(x => x.Equals(domain, StringComparison.OrdinalIgnoreCase))
                    .ToArray().FastAny())
                {
                    return new List<EmailServer>() {server};
                }
            }

            // The loop always yields exactly one server, so more than one candidate can only come
            // from this call.
            return _emailDomainsService.GetEmailServer(domain, customerId);
        }

        /// <summary>
        /// Changes a mailbox password on the mail server and then in storage. Non-super-admins must
        /// own the mailbox and prove the current password; super admins skip both. The new password
        /// is encrypted, sent to the server integration and verified by a fresh IMAP login using
        /// the encrypted value. Only then is it saved.
        /// </summary>
        public void ChangeEmailPassword(ChangeEmailPasswordRequest request, User user)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(user);

            var userEmail = _userEmailRepository.GetById(request.EmailId);
            if (userEmail == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ManageEmailRules.EmailUserNameExists, "Email is not exists");
            }

            var isSuperAdmin = user.IsSuperAdmin();
            if (!isSuperAdmin && userEmail.UserId != user.Id)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, DataRules.DontHaveRightsForToken, "Don't have rights to " + userEmail.Email);
            }

            // The current password is placed on the object in plain text so the check below can
            // run with decryption off. It is replaced before anything is saved.
            userEmail.Password = request.Password;

            if (!isSuperAdmin)
            {
                if (!CheckEmailCredentials(userEmail, false))
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, 52001, "Incorrect email password for " + userEmail.Email);
                }
            }

            // From here userEmail carries the encrypted new value, while the integration call
            // receives the plain new password.
            userEmail.Password = _cryptoStorageService.Encrypt(request.NewPassword);

            if (_emailServerIntegrationService.HasIntegrationSetup(userEmail))
            {
                bool success = false;
                try
                {
                    success = _emailServerIntegrationService.ChangePassword(request.NewPassword, userEmail);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "{EMessage}", ex.Message);
                }

                // An exception from the integration is logged and counted as a failure, so both
                // cases end in the same EmailSshAuthError response.
                if (!success)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, ManageEmailRules.EmailSshAuthError, "ChangePassword");
                }
            }
            else
            {
                _logger.LogWarning("SSH integration is not setup for user: {EmailUserId}", userEmail.UserId);
                throw new ApiException(ApiStatusCode.BadRequest, ManageEmailRules.ImapConnetionNotSetup, "SetupEmailSshIntegration");
            }

            // The repository is updated only after the server accepts a login with the new
            // password. A failure here throws after the integration call has already reported
            // success.
            if (!CheckEmailCredentials(userEmail, true))
            {
                throw new ApiException(ApiStatusCode.BadRequest, ManageEmailRules.EmailLoginPasswordWrong, "Can't change password for " + userEmail.Email);
            }

            _userEmailRepository.Save(userEmail);
        }

        /// <summary>
        /// Stores the same encrypted value on each mailbox and saves them one by one, with no
        /// server-side change and no credential check. The password is encrypted once, even for an
        /// empty list.
        /// </summary>
        public void ChangeEmailPasswordLocal(List<UserEmail> emails, string password)
        {
            ArgumentNullException.ThrowIfNull(emails);

            var encryptPassword = _cryptoStorageService.Encrypt(password);

            foreach (var email in emails)
            {
                email.Password = encryptPassword;
                _userEmailRepository.Save(email);
            }
        }

        /// <summary>
        /// An explicit serverId takes priority over the domain lookup. Without an integration on
        /// the server the answer is None rather than a real check. The temporary mailbox carries
        /// only the address and the server.
        /// </summary>
        public EmailExistsStatus CheckEmailByServer(string email, int customerId, long? serverId)
        {
            // Непроверяем дополнительно пользователя
            var server = serverId.HasValue
                ? _emailServerRepository.Get(serverId.Value)
                : FindServerByDomain(email, customerId).FirstOrDefault();

            if (server is null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, IncomingEmailsRules.NotFoundServer,
                    "Not found server for email");
            }

            var userEmail = new UserEmail { Email = email, EmailServer = server };
            return _emailServerIntegrationService.HasIntegrationSetup(userEmail)
                ? _emailServerIntegrationService.CheckEmailExists(userEmail)
                : EmailExistsStatus.None;
        }
        /// <summary>
        /// Throws BadRequest with EmailIntegrationSettingsMissing when the server's Json is absent,
        /// can't be deserialized, or deserializes to null. The SSH or API section is then checked
        /// only when it is present and matches Type. A Type whose section is missing passes without
        /// checks.
        /// </summary>
        private void ValidateIntegrationSettings(EmailServer server)
        {
            if (server == null || string.IsNullOrWhiteSpace(server.Json))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    ConfigurationsRules.EmailIntegrationSettingsMissing,
                    "Need to configure mail server");
            }

            EmailServerIntegrationSettings settings;

            try
            {
                settings = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(server.Json);
            }
            catch (Exception ex)
            {
                // The parse error is logged with the server id and turned into the same rule code
                // as a missing configuration.
                _logger.LogError(ex, "Invalid integration settings for server {ServerId}", server.Id);
                
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    ConfigurationsRules.EmailIntegrationSettingsMissing,
                    "mail.validation_failed");
            }

            if (settings == null)
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    ConfigurationsRules.EmailIntegrationSettingsMissing,
                    "Need to configure mail server");
            }

            // SSH INTEGRATION
            if (settings.Ssh != null && settings.Type == EmailServerIntegrationType.Ssh)
            {
                var ssh = settings.Ssh;

                // Missing fields are collected so that one exception names all of them: an empty
                // Server and Port 0 give "Server,Port". Either a password or a private key meets
                // the credential requirement.
                var required = new List<string>();

                if (string.IsNullOrWhiteSpace(ssh.Server))
                    required.Add("Server");

                if (ssh.Port == 0)
                    required.Add("Port");

                if (string.IsNullOrWhiteSpace(ssh.User))
                    required.Add("User");

                if (string.IsNullOrWhiteSpace(ssh.Password) &&
                    string.IsNullOrWhiteSpace(ssh.PrivateKeyBase64))
                    required.Add("PasswordOrPrivateKey");

                if (required.Count > 0)
                {
                    throw new ApiException(
                        ApiStatusCode.BadRequest,
                        ConfigurationsRules.EmailIntegrationSettingsMissing,
                        string.Join(",", required));
                }
            }

            // API INTEGRATION
            else if (settings.Api != null && settings.Type == EmailServerIntegrationType.Api)
            {
                var api = settings.Api;

                var required = new List<string>();

                if (string.IsNullOrWhiteSpace(api.Host))
                    required.Add("Host");

                if (string.IsNullOrWhiteSpace(api.Login))
                    required.Add("Login");

                // Password is required only when HasPassword is set.
                if (api.HasPassword && string.IsNullOrWhiteSpace(api.Password))
                    required.Add("Password");
                
                if (required.Count > 0)
                {
                    throw new ApiException(
                        ApiStatusCode.BadRequest,
                        ConfigurationsRules.EmailIntegrationSettingsMissing,
                        string.Join(",", required));
                }
            }
        }
        /// <summary>
        /// Requires an existing mailbox, a new address accepted by IsValidateEmailIntegration, and
        /// either super admin status or Full rights on the mailbox.
        /// </summary>
        public void ChangeEmail(ChangeEmailRequest request, User user)
        {
            var userEmail = _userEmailRepository.GetById(request.Id);
            if (userEmail == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ManageEmailRules.EmailUserNameExists, "EmailIsNotExists");
            }
            if (!request.NewEmail.IsValidateEmailIntegration())
            {
                throw new ApiException(ApiStatusCode.BadRequest, ManageEmailRules.InvalidEmail, "InvalidEmail");
            }
            if (!user.IsSuperAdmin() && !HasRights(userEmail.Id, user, AccessType.Full))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, ManageEmailRules.InvalidEmail, $"User does not has right to email {request.Id}");
            }
            
            // The server-side rename happens first, so a failing integration call (an exception or a
            // false result) leaves the stored address unchanged.
            if (!_emailServerIntegrationService.ChangeEmail(userEmail.Email, request.NewEmail, userEmail))
            {
                throw new ApiException(ApiStatusCode.BadRequest, ManageEmailRules.EmailSshAuthError, "ChangeEmail");
            }
            
            userEmail.Email = request.NewEmail;
            _userEmailRepository.Save(userEmail);
        }
        /// <returns>True если успешный вход иначе false</returns>
        public bool CheckUserEmail(long id, User user)
        {
            // Rights are checked before any IMAP attempt, and the stored password is decrypted for
            // the login. Failures other than authentication still throw as ApiException rather
            // than returning false.
            ArgumentNullException.ThrowIfNull(user);

            var userEmail = _userEmailRepository.GetById(id);
            if (userEmail == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ManageEmailRules.EmailUserNameExists, "EmailIsNotExists");
            }

            if (!CanCheckUserEmail(userEmail, user))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, DataRules.DontHaveRightsForToken, $"User does not has right to email {id}");
            }
            
            if (!CheckEmailCredentials(userEmail, true))
            {
                return false;
            }

            // A successful login resets the stored failure record for the mailbox when a failure
            // repository is configured.
            _authFailureRepository?.Reset(userEmail.Id);
            return true;
        }
        /// <summary>
        /// Allows the check for super admins, the mailbox owner, an admin of the owner's customer,
        /// or anyone with Full rights on the mailbox. They are tried in that order, so the
        /// repository and rights lookups run only when needed.
        /// </summary>
        private bool CanCheckUserEmail(UserEmail userEmail, User user)
        {
            if (user.IsSuperAdmin() || userEmail.UserId == user.Id)
            {
                return true;
            }

            var emailUser = _userRepository.GetByIds(new List<long>() {userEmail.UserId}).FirstOrDefault();
            if (emailUser != null && user.IsAdmin(emailUser.CustomerId))
            {
                return true;
            }

            return HasRights(userEmail.Id, user, AccessType.Full);
        }
        /// <summary>
        /// Without an integration on the server any password is accepted. Otherwise the integration
        /// judges it against a mailbox object that holds only the server.
        /// </summary>
        public bool ValidateEmailPassword(long serverId, string password)
        {
            var server = _emailServerRepository.Get(serverId);
            if (server == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, IncomingEmailsRules.NotFoundServer, $"NotFoundEmailServer by id {serverId}");
            }

            if (_emailServerIntegrationService.HasIntegrationSetup(server))
            {
                return _emailServerIntegrationService.CheckPassword(new UserEmail() {EmailServer = server}, password);
            }
            return true;
        }
        /// <summary>
        /// Adds one folder to the search context after a rights check. Outbox and Unprocessed
        /// folders mark the request as FromOutbox. The folder id and its owner id are each added
        /// once, and a requested User filter is dropped when the folder belongs to someone else.
        /// Called once per folder, it collects ids across calls.
        /// </summary>
        private void CheckEmailFolder(long folderId, User user, GetEmailMessageRequest request,
            SearchEmailContext searchContext)
        {
            var folder = _emailFolderService.CheckRights(folderId, user);
            if (folder.Type == EmailFolderType.Outbox || folder.Type == EmailFolderType.Unprocessed)
            {
                request.FromOutbox = true;
            }

            if (!searchContext.FolderIds.Contains(folderId))
            {
                searchContext.FolderIds.Add(folderId);
            }

            if (request.User != null && folder.OwnerId != user.Id)
            {
                request.User = null;
            }

            // An OwnerIds list with no entries is replaced by a new one before the owner is added.
            if (!searchContext.OwnerIds.FastAny())
            {
                searchContext.OwnerIds = new List<long>();
            }

            if (!searchContext.OwnerIds.Contains(folder.OwnerId))
            {
                searchContext.OwnerIds.Add(folder.OwnerId);
            }
        }

        /// <summary>
        /// A missing message and missing read rights give the same NotAcceptable error, so the
        /// response doesn't reveal whether the message exists.
        /// </summary>
        public SendingStatusItem GetSendingStatus(long messageId, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            var message = _emailMessageRepository.GetByIds(new List<long> { messageId }).FirstOrDefault();
            if (message == null || !HasRights(user, message, AccessType.Read))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Message not found {messageId}");
            }

            // The session is opened only for this query and is disposed when the status is
            // returned.
            using (var session = _sessionProvider.Get())
            {
                return _emailMessageSendItemsRepository.GetSendingStatus(messageId, session);
            }
        }

        /// <summary>
        /// Requires Full rights on the folder. The folder version is incremented first, and the
        /// returned value is passed to the cleanup task, so the task is tied to the version current
        /// when it was requested.
        /// </summary>
        public async Task ClearFolderAsync(long folderId, User user)
        {
            var folder = _emailFolderService.CheckRights(folderId, user, AccessType.Full);

            var version = await _emailFolderRepository.IncrementFolderVersionAsync(folderId).ConfigureAwait(false);

            await _emailTasksRegistrationService.RegisterFolderCleanupTaskAsync(folder.UserEmailId, folderId, version).ConfigureAwait(false);
        }

        private sealed class MimeSummary
        {
            public string Subject { get; set; }
            public string From { get; set; }
            public List<string> To { get; set; }
        }
    }
}
