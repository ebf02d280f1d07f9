/*
 * Links the storage server's mail accounts to an external mail server reached over HTTP through
 * the email and email-group proxies, and keeps the OAuth client registrations used for that
 * server. Most public methods follow the same path: resolve the user's email server id, load that
 * server's stored JSON from the repository, deserialize it into integration settings, build a
 * WebHostInfo from its Api section, and pass that to a proxy call that is blocked on
 * synchronously. Methods that create accounts or change passwords first run the local email and
 * password checks, so bad input fails with a 400 ApiException before any remote request is made.
 * Several methods log an ApiException raised during a remote call, with its status and error
 * codes, and then rethrow it unchanged. LDAP and OAuth settings are written to the repositories
 * only after the remote calls that produce their ids have returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Emails.EmailServers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using EmailExistsStatus = Storage.Server.Services.Emails.EmailExistsStatus;
using Storage.Server.Services.Impl.ApiEmailServer;
using Storage.Server.Services.Impl.Auth;
using Storage.Server.Services.Web;
using Newtonsoft.Json;
using Storage.Server.Common;

namespace Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// Implements both the API-specific and the general integration interface with one set of
    /// methods. Methods that target a user's server reload that server's settings from the
    /// repository on each call instead of caching them.
    /// </summary>
    public sealed class ApiEmailServerIntegrationService : IApiEmailServerIntegrationService, IEmailServerIntegrationService
    {
        /// <summary>
        /// Holds the per-server JSON with the API host, login, password and LDAP ids. It is read on
        /// most calls and written by SaveLdapSettings.
        /// </summary>
        private readonly IEmailServerRepository _emailServerRepository;
        /// <summary>
        /// Used only by CheckIntegration, which calls Clear and then requests a token with the
        /// settings under test.
        /// </summary>
        private readonly IWebAuthServiceProxy _authServiceProxy;
        private readonly IEmailServiceProxy _emailServiceProxy;
        /// <summary>
        /// Group membership calls go through this proxy. Every other mail-server request uses
        /// _emailServiceProxy.
        /// </summary>
        private readonly IEmailGroupServiceProxy _emailGroupServiceProxy;
        /// <summary>
        /// This field and _applicationRepository are used only by SaveApiAuth20Settings, which
        /// pairs each Application with an AuthClient through the application key.
        /// </summary>
        private readonly IClientsRepository _clientsRepository;
        private readonly ILogger _logger;
        private readonly IApplicationRepository _applicationRepository;

        //можно и из конфига читать пока в коде фиксируем как на сервере
        public const int EmailServerPasswordMinLength = 8;
        /// <summary>
        /// Both bounds are inclusive. IsValidateApiEmailServerPassword accepts lengths 8 through
        /// 22, so a password of 7 or 23 characters is rejected before its characters are examined.
        /// </summary>
        public const int EmailServerPasswordMaxLength = 22;
        /// <summary>
        /// Only these symbols may appear besides letters and digits. Anything else, such as '!',
        /// '$', '&amp;' or '.', makes a password invalid.
        /// </summary>
        private static readonly char[] AllowedSpecialCharsArray = new[] {
            '|','~','@','#','%','^','*','_','+','=','-','?',':','{','}','[',']','\\','/'
        };
        /// <summary>
        /// Built from the array so that each character check during validation is a hash lookup.
        /// </summary>
        private static readonly HashSet<char> ApiEmailServerPasswordAllowedSpecialChars = new HashSet<char>(AllowedSpecialCharsArray);

        public ApiEmailServerIntegrationService(IEmailServerRepository emailServerRepository,
                                                IWebAuthServiceProxy authServiceProxy,
                                                ILoggerFactory loggerFactory,
                                                IEmailServiceProxy emailServiceProxy,
                                                IEmailGroupServiceProxy emailGroupServiceProxy,
                                                IClientsRepository clientsRepository,
                                                IApplicationRepository applicationRepository)
        {
            _emailServerRepository = emailServerRepository;
            _authServiceProxy = authServiceProxy;
            _emailServiceProxy = emailServiceProxy;
            _emailGroupServiceProxy = emailGroupServiceProxy;
            _clientsRepository = clientsRepository;
            _applicationRepository = applicationRepository;

            _logger = loggerFactory.CreateLogger<ApiEmailServerIntegrationService>();
        }

        /// <summary>
        /// Tests the settings passed in rather than a stored server, so it can check settings that
        /// have not been stored anywhere.
        /// </summary>
        public void CheckIntegration(EmailServerIntegrationSettings item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));

            var settings = GetWebHostSettings(item);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Проверка API-интеграции почтового сервера. Host:{Host};Login:{Login}",
                    settings.Host,
                    settings.Login);
            }

            try
            {
                // Clear is called before GetAuthToken. A null or empty token is reported as a 400
                // naming the host and login.
                _authServiceProxy.Clear();
                var authToken = _authServiceProxy.GetAuthToken(settings);
                if (string.IsNullOrEmpty(authToken))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Can not connect to mail api: {settings.Host};{settings.Login}");
                }

                // A token alone does not show that the API answers requests, so one domain is
                // requested (offset 0, count 1). The result is discarded; only an exception
                // matters.
                _emailServiceProxy.GetAllDomains(0, 1, null, settings);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Проверка API-интеграции почтового сервера завершена успешно. Host:{Host};Login:{Login}",
                        settings.Host,
                        settings.Login);
                }
            }
            catch (ApiException)
            {
                // An ApiException, including the 400 thrown above, passes through unchanged so its
                // status code reaches the caller.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged together with the exception object and then
                // replaced by a 500 ApiException. The original is not attached as an inner
                // exception.
                _logger.LogError(e,
                    "Проверка API-интеграции почтового сервера завершилась ошибкой. Host:{Host};Login:{Login}",
                    settings.Host,
                    settings.Login);
                throw new ApiException(ApiStatusCode.InternalServerError, $"Проверка API-интеграции почтового сервера завершилась неожиданной ошибкой. Host:{settings.Host};Login:{settings.Login}");
            }
        }

        /// <summary>
        /// CheckPassword validates the email and then the password before the existence lookup, so
        /// bad input fails with 52007 or 52006 without a remote call. Exists maps to 54015 and
        /// NoServerIntegrationSetting to 54016; any other status goes on to AddEmail, which repeats
        /// the checks. The existence check uses userEmail.Email, while the account is created for
        /// the email argument.
        /// </summary>
        public bool AddEmailCheckExists(string email, string password, UserEmail userEmail)
        {
            CheckPassword(email, password);

            switch (CheckEmailExists(userEmail))
            {
                case EmailExistsStatus.Exists:
                    throw new ApiException(ApiStatusCode.BadRequest, 54015, "Check exists errors");
                case EmailExistsStatus.NoServerIntegrationSetting:
                    throw new ApiException(ApiStatusCode.BadRequest, 54016, "Check exists errors");
            }
            
            return AddEmail(email, password, userEmail);
        }

        /// <summary>
        /// Creates the mailbox remotely and returns true once SaveAsync completes; it has no false
        /// result, and failures arrive as exceptions. GetAwaiter().GetResult() rethrows the task's
        /// own exception instead of wrapping it in AggregateException, so the ApiException catch
        /// below can match it.
        /// </summary>
        public bool AddEmail(string email, string password, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            CheckPassword(email, password);
            var settings = GetWebHostSettings(userEmail);
            // The request sends userEmail.Login as the account login and the email argument as the
            // address. Unlike ChangePassword, there is no fallback to the email when Login is
            // null.
            var request = new CreateEmailRequest { Login = userEmail.Login, Email = email, Password = password };

            // The log records only the password's length and whether it contains an underscore,
            // not the password text.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Создание почтового аккаунта через API-интеграцию. Stage:{Stage};UserId:{UserId};Email:{Email};Login:{Login};EmailServerId:{EmailServerId};Endpoint:{Endpoint};PasswordLength:{PasswordLength};PasswordHasUnderscore:{PasswordHasUnderscore}",
                    "ExternalSaveStart",
                    userEmail.UserId,
                    email,
                    request.Login,
                    userEmail.EmailServer?.Id,
                    "POST api/v1/Email",
                    password?.Length ?? 0,
                    password?.Contains('_') == true);
            }

            try
            {
                var result = _emailServiceProxy.SaveAsync(request, settings).GetAwaiter().GetResult();

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Создание почтового аккаунта через API-интеграцию завершено. Stage:{Stage};UserId:{UserId};Email:{Email};Login:{Login};EmailServerId:{EmailServerId};Endpoint:{Endpoint};ExternalMailUserId:{ExternalMailUserId};ExternalEmail:{ExternalEmail}",
                        "ExternalSaveSuccess",
                        userEmail.UserId,
                        email,
                        request.Login,
                        userEmail.EmailServer?.Id,
                        "POST api/v1/Email",
                        result?.Id,
                        result?.Email);
                }
            }
            catch (ApiException e)
            {
                // Only an ApiException is logged here, with its numeric status and error codes,
                // and then rethrown. Other exceptions leave the method without being logged.
                _logger.LogWarning(
                    "Почтовый API вернул ошибку при создании аккаунта. Stage:{Stage};UserId:{UserId};Email:{Email};Login:{Login};EmailServerId:{EmailServerId};Endpoint:{Endpoint};StatusCode:{StatusCode};ErrorCode:{ErrorCode}",
                    "ExternalSaveError",
                    userEmail.UserId,
                    email,
                    request.Login,
                    userEmail.EmailServer?.Id,
                    "POST api/v1/Email",
                    (int)e.Code,
                    e.ErrorCodes);

                throw;
            }
            
            return true;
        }

        /// <summary>
        /// Registers or updates the OAuth client for an email server and returns the resulting
        /// settings. It also writes ApplicationId and UrlAuth20 back into the request object the
        /// caller passed in.
        /// </summary>
        public ApiAuth20Settings SaveApiAuth20Settings(SaveAuthClientRequest saveAuthClientRequest)
        {
            ArgumentNullException.ThrowIfNull(saveAuthClientRequest, nameof(saveAuthClientRequest));

            var validRedirectUris = saveAuthClientRequest.ValidRedirectUris;
            // Rejects only the case where redirect URIs, ClientId and Secret are all empty. If any
            // one of them is set, the request goes on to the format checks.
            if ((validRedirectUris == null || validRedirectUris.Count == 0)
                && string.IsNullOrWhiteSpace(saveAuthClientRequest.ClientId)
                && string.IsNullOrWhiteSpace(saveAuthClientRequest.Secret))
            {
                throw new ApiException(ApiStatusCode.BadRequest,
                    51027,
                    "No one field is not filled.");
            }

            Application application;
            string key;
            string validRedirectUrisJson;

            // ClientId and Secret are optional, but when non-null they must parse as GUIDs. An
            // empty string is non-null and fails here, while null skips the check.
            if (saveAuthClientRequest.ClientId != null && !Guid.TryParse(saveAuthClientRequest.ClientId, out _))
                throw new ApiException(ApiStatusCode.BadRequest, 51027, "Field Integration settings -> Api -> \"ClientId\" is invalid");

            if (saveAuthClientRequest.Secret != null && !Guid.TryParse(saveAuthClientRequest.Secret, out _))
                throw new ApiException(ApiStatusCode.BadRequest, 51027, "Field Integration settings -> Api -> \"Secret\" is invalid");

            if (validRedirectUris != null && validRedirectUris.Count != 0)
            {
                foreach (var uri in validRedirectUris)
                {
                    if (!Uri.TryCreate(uri, UriKind.Absolute, out _))
                        throw new ApiException(ApiStatusCode.BadRequest, 51027, $"Field Integration settings -> Api -> \"ValidRedirectUris\" uri \"{uri}\" is invalid");
                }
            }

            // The application key is derived from ClientId, so sending a new client id for an
            // existing application (the else branch) rewrites that application's key to match.
            key = "emailserver_" + saveAuthClientRequest.ClientId;

            // A null or 0 ApplicationId means the caller has no application id. The code looks one
            // up by key, refuses it with 54024 if it belongs to another customer, and creates it
            // together with its client when none exists.
            if (saveAuthClientRequest.ApplicationId == null || saveAuthClientRequest.ApplicationId == 0)
            {
                application = _applicationRepository.Find(key);

                if (application != null)
                {
                    if (application.CustomerId != saveAuthClientRequest.CustomerId)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest,
                            54024,
                            $"Application with client id \"{saveAuthClientRequest.ClientId}\" exists for another customer");
                    }
                }

                if (application == null)
                {
                    // The new application is named from the host with a fixed prefix and is owned
                    // by the requesting customer.
                    application = new Application
                    {
                        Key = key,
                        Name = "ПС_" + saveAuthClientRequest.Host,
                        CustomerId = saveAuthClientRequest.CustomerId
                    };
                    // The application is stored first, and the client added next references it by
                    // the same key.
                    _applicationRepository.Upsert(application);

                    _clientsRepository.AddClient(new AuthClient
                    {
                        Name = saveAuthClientRequest.Host,
                        ApplicationKey = key,
                        ValidRedirectUrisJson = validRedirectUris.GetValidRedirectUrisJsonUrl(),
                        ClientId = saveAuthClientRequest.ClientId,
                        RedirectUrl = validRedirectUris?.FirstOrDefault(),
                        ClientSecret = saveAuthClientRequest.Secret
                    });
                }
            }
            else
            {
                // An explicit ApplicationId must exist (otherwise 51001) and belong to the same
                // customer (otherwise 54024) before its key is overwritten.
                application = _applicationRepository.Get(saveAuthClientRequest.ApplicationId.Value);
                
                if (application == null)
                {
                    throw new ApiException(ApiStatusCode.BadRequest,
                        51001,
                        $"Application with Id \"{saveAuthClientRequest.ApplicationId}\" was not found.");
                }

                if (application.CustomerId != saveAuthClientRequest.CustomerId)
                {
                    throw new ApiException(ApiStatusCode.BadRequest,
                        54024,
                        $"Application with Id \"{application.Id}\" has a different customer Id");
                }

                application.Key = key;
                _applicationRepository.Upsert(application);
            }

            // Finds the client by the application's current key, then either adds a new one or
            // updates the found one in place.
            var oldClient = _clientsRepository.GetByApplicationKey(application.Key);
            validRedirectUrisJson = validRedirectUris.GetValidRedirectUrisJsonUrl();

            if (oldClient == null)
            {
                _clientsRepository.AddClient(new AuthClient
                {
                    Name = saveAuthClientRequest.Host,
                    ApplicationKey = key,
                    ValidRedirectUrisJson = validRedirectUrisJson,
                    RedirectUrl = validRedirectUris?.FirstOrDefault(),
                    ClientId = saveAuthClientRequest.ClientId,
                    ClientSecret = saveAuthClientRequest.Secret
                });
            }
            else
            {
                // The update path refreshes the redirect URIs, client id, secret and key, but
                // leaves Name and RedirectUrl as stored.
                oldClient.ValidRedirectUrisJson = validRedirectUrisJson;
                oldClient.ClientId = saveAuthClientRequest.ClientId;
                oldClient.ClientSecret = saveAuthClientRequest.Secret;
                oldClient.ApplicationKey = application.Key;
                _clientsRepository.UpdateClientById(oldClient);
            }

            // Changing the request lets the caller read the resolved ApplicationId and URL from it
            // as well as from the returned settings.
            saveAuthClientRequest.ApplicationId = application.Id;
            saveAuthClientRequest.UrlAuth20 = ApiAuth20UrlBuilder.Build(
                saveAuthClientRequest.Host,
                saveAuthClientRequest.ClientId,
                saveAuthClientRequest.Secret);

            return new ApiAuth20Settings
            {
                UrlAuth20 = saveAuthClientRequest.UrlAuth20,
                ApplicationId = saveAuthClientRequest.ApplicationId,
                ValidRedirectUris = validRedirectUris,
                ClientId = saveAuthClientRequest.ClientId,
                Secret = saveAuthClientRequest.Secret
            };
        }

        /// <summary>
        /// Returns validity as a bool and ignores userEmail. A null or whitespace password still
        /// throws ArgumentNullException from the validator instead of returning false, and the
        /// email is not checked, unlike the private overload.
        /// </summary>
        public bool CheckPassword(UserEmail userEmail, string password)
        {
            return IsValidateApiEmailServerPassword(password);
        }

        /// <summary>
        /// Turns the user's server into connection settings. A user without an EmailServer gets an
        /// InvalidOperationException naming the UserId.
        /// </summary>
        private WebHostInfo GetWebHostSettings(UserEmail user)
        {
            if (user.EmailServer == null)
            {
                throw new InvalidOperationException($"User or Customer does not have email server {user.UserId}");
            }
            
            return GetWebHostSettings(user.EmailServer.Id);
        }

        /// <summary>
        /// Loads the server by id and deserializes its stored JSON. A missing server or empty JSON
        /// throws InvalidOperationException, so no proxy call is made for a server without stored
        /// settings.
        /// </summary>
        private WebHostInfo GetWebHostSettings(long serverId)
        {
            var server = _emailServerRepository.Get(serverId);

            if (string.IsNullOrEmpty(server?.Json))
            {
                throw new InvalidOperationException($"Server not found or not configure ;server {server?.Id}");
            }

            var settings = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(server.Json);

            return GetWebHostSettings(settings);
        }

        /// <summary>
        /// Copies the host and credentials from the Api section and sets Path to the fixed login
        /// route. This object is what every proxy call here receives.
        /// </summary>
        private static WebHostInfo GetWebHostSettings(EmailServerIntegrationSettings api) => new WebHostInfo
        {
            Host = api.Api.Host,
            Login = api.Api.Login,
            Password = api.Api.Password,
            Path = "api/v1/auth/login",
        };

        /// <summary>
        /// Deletes the mailbox remotely and returns true. Wait() wraps any failure in
        /// AggregateException, unlike the GetAwaiter().GetResult() used in AddEmail.
        /// </summary>
        public bool RemoveEmail(string email, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            _emailServiceProxy.DeleteAsync(email, settings).Wait();

            return true;
        }

        /// <summary>
        /// Runs the same email and password checks as AddEmail, against userEmail.Email, before
        /// contacting the server.
        /// </summary>
        public bool ChangePassword(string password, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            CheckPassword(userEmail.Email, password);
            var settings = GetWebHostSettings(userEmail);


            // The login falls back to the email address when the user has no separate login.
            _emailServiceProxy.ChangePasswordAsync(new CreateEmailRequest
            {
                Login = userEmail.Login ?? userEmail.Email,
                Password = password,
            }, settings).Wait();

            return true;
        }

        /// <summary>
        /// Throws instead of returning: 52007 for an email that fails IsValidateEmailIntegration,
        /// and 52006 for a password outside the rules, with the rule description added to the
        /// message. The email is checked first, so input that is bad in both ways reports 52007.
        /// </summary>
        private static void CheckPassword(string email, string password)
        {
            if (!email.IsValidateEmailIntegration())
            {
                throw new ApiException(ApiStatusCode.BadRequest, 52007,
                    $"Invalid email for {email}");
            }

            if (!IsValidateApiEmailServerPassword(password))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 52006,
                    $"Invalid password for {email}: {StringHelper.GetEmailServerPasswordValidationRuleDescription()}");
            }
        }

        /// <summary>
        /// Renames the mailbox from email to newEmail with no local check of either address.
        /// GetAwaiter().GetResult() lets remote errors surface unwrapped.
        /// </summary>
        public bool ChangeEmail(string email, string newEmail, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            _emailServiceProxy.ChangeEmailAsync(new ChangeEmailRequest { Email = email, NewEmail = newEmail }, settings).GetAwaiter().GetResult();
            return true;
        }

        /// <summary>
        /// Registers a forwarding with the current address as Source and the alias as Destination.
        /// </summary>
        public bool CreateAlias(string alias, string email, UserEmail userEmail)//email - текущая почта к которой нужно добавить алиас.
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            _emailServiceProxy.AddAliasAsync(new MailForwarding { Source = email, Destination = alias }, settings).Wait();

            return true;
        }

        /// <summary>
        /// Sends the alias strings exactly as given, with no local checks, and returns true after
        /// Wait() finishes. Any failure arrives as an AggregateException.
        /// </summary>
        public bool ChangeAlias(string alias, string newAlias, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            _emailServiceProxy.ChangeAliasAsync(alias, newAlias, settings).Wait();

            return true;
        }

        public bool DeleteAlias(string alias, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            _emailServiceProxy.DeleteAliasAsync(alias, settings).Wait();
                
            return true;
        }
        
        /// <summary>
        /// Unlike the EmailServer overload, a user with no server throws instead of returning
        /// false. A server with blank JSON returns false.
        /// </summary>
        public bool HasIntegrationSetup(UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            if (userEmail.EmailServer == null)
            {
                throw new InvalidOperationException($"User or Customer does not have email server {userEmail.UserId}");
            }
            
            var serverJson = _emailServerRepository.Get(userEmail.EmailServer.Id);

            if (string.IsNullOrWhiteSpace(serverJson?.Json))
            {
                return false;
            }

            return CheckIs(serverJson.Json);
        }

        /// <summary>
        /// Settings count as configured when Api.Host and Api.Login are both non-null. Password is
        /// not checked, and empty strings still pass. The JSON text "null" deserializes to null and
        /// gives false.
        /// </summary>
        private static bool CheckIs(string serverJson)
        {
            var configValue = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(serverJson);

            if (configValue?.Api?.Host == null)
            {
                return false;
            }

            if (configValue.Api.Login == null)
            {
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// A null server or blank JSON gives false without throwing.
        /// </summary>
        public bool HasIntegrationSetup(EmailServer server)
        {
            if (string.IsNullOrWhiteSpace(server?.Json))
            {
                return false;
            }

            return CheckIs(server.Json);
        }

        /// <summary>
        /// Returns Api for any user.
        /// </summary>
        public EmailServerIntegrationType GetIntegrationType(UserEmail email)
        {
            return EmailServerIntegrationType.Api;
        }

        /// <summary>
        /// The signature takes count before offset, but the proxy takes offset first, so the two
        /// are swapped when passed on. Only domains with Active status are kept, and the Where and
        /// Select steps run lazily when the caller enumerates the result.
        /// </summary>
        public IEnumerable<string> GetAllDomains(int count,
                                                 int offset,
                                                 string query,
                                                 long serverId,
                                                 int customerId)
        {
            var settings = GetWebHostSettings(serverId);

            return _emailServiceProxy.GetAllDomains(offset, count, query, settings)
                                     .Where(x => x.Status == CommonSettingsStatus.Active)
                                     .Select(x => x.Name);
        }

        /// <summary>
        /// Creates the domain and returns an empty list in every case.
        /// </summary>
        public IEnumerable<string> CreateDomain(string domain, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            _emailServiceProxy.CreateDomain(domain, settings);

            return new List<string>(0);
        }

        public bool TryGetMXRecords(string domain, UserEmail user, out List<string> records)
        {
            records = new List<string>();

            return true;
        }

        public bool DeleteDomain(string domain, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            _emailServiceProxy.DeleteDomain(domain, settings);

            return true;
        }

        /// <summary>
        /// Without integration settings, the address is reported as NotExists and no remote call is
        /// made. Otherwise the email format is checked (52007) and the remote check decides.
        /// .Result blocks and wraps any failure in AggregateException.
        /// </summary>
        public EmailExistsStatus CheckEmailExists(UserEmail userEmail) 
        {
            if (!HasIntegrationSetup(userEmail))
            {
                return EmailExistsStatus.NotExists;
            }

            if (!userEmail.Email.IsValidateEmailIntegration())
            {
                throw new ApiException(ApiStatusCode.BadRequest, 52007,
                    $"Invalid email for {userEmail.Email}");
            }

            var settings = GetWebHostSettings(userEmail);

            if (!_emailServiceProxy.IsExistsAsync(userEmail.Email, settings).Result)
            {
                return EmailExistsStatus.NotExists;
            }

            return EmailExistsStatus.Exists;
        }

        /// <summary>
        /// Sends the whole userEmails list with the group address in one proxy call, with no local
        /// validation of the members.
        /// </summary>
        public void AddGroup(string groupEmail, List<string> userEmails, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            _emailGroupServiceProxy.Add(userEmails, groupEmail, settings);
        }

        /// <summary>
        /// The reverse of AddGroup: removes the listed members from groupEmail in one call.
        /// </summary>
        public void DeleteFromGroup(string groupEmail, List<string> userEmails, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            _emailGroupServiceProxy.Remove(userEmails, groupEmail, settings);
        }

        /// <summary>
        /// Sends the LDAP settings to the mail server, then records the ids it returns in the
        /// server's stored JSON, so later saves send those ids back.
        /// </summary>
        public void SaveLdapSettings(LdapSettingsModel settings, UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(settings, nameof(settings));
            ArgumentNullException.ThrowIfNull(userEmail);

            // GetWebHostSettings runs first and already throws when the server has no JSON. The
            // server is then loaded again so its Json can be changed and saved.
            var webHostInfo = GetWebHostSettings(userEmail);
            var server = _emailServerRepository.Get(userEmail.EmailServer!.Id);

            if (server == null)
            {
                throw new ApiException(ApiStatusCode.InternalServerError,
                    $"Not found email server by Id: {userEmail.EmailServer!.Id}");
            }

            var settingsJson = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(server?.Json!);
            // Builds one LDAP server and one sync config from the model. It uses ldaps when UseSsl
            // is true, port 0 when no port is given, "mail" as the default email attribute and
            // "objectSid" as the default uid attribute. Both are Active only when Enabled is true;
            // null counts as inactive.
            var proxyResult = _emailServiceProxy.SaveLdapServer(new LdapServerWithConfigsRequest()
                {
                    LdapServerEntity = new LdapServer
                    {
                        Id = settingsJson.Api.LdapServerSyncId ?? default,
                        Name = settings.Server,
                        Server = settings.Server,
                        Port = settings.Port ?? default,
                        Ldap = settings.UseSsl == true ? "ldaps" : "ldap",
                        AuthBindUserDn = settings.Login,
                        AuthBindUserPwd = settings.Password,
                        ReferralFollowing = settings.ReferralFollowing == true ? "never" : "",
                        LoginAttribute = settings.Mapping?.Login,
                        EmailAttribute = settings.Mapping?.Email ?? "mail",
                        UidAttribute = settings.Mapping?.PrincipalName ?? "objectSid",
                        Status = settings.Enabled == true ? LdapServerStatus.Active : LdapServerStatus.Inactive
                    },
                    LdapSyncConfigs = new List<LdapSyncConfig>()
                    {
                        new LdapSyncConfig
                        {
                            // Both the server entity and its sync config take the id stored in
                            // LdapServerSyncId, or 0 when none is stored yet.
                            Id = settingsJson.Api.LdapServerSyncId ?? default,
                            Name = $"{settings.Server} sync config",
                            BaseDN = settings.DN,
                            SearchFilter = settings.UserFilter,
                            Status = settings.Enabled == true ? LdapSyncConfigStatus.Active : LdapSyncConfigStatus.Inactive,
                            AuthOnly = true,
                        }
                    }
                },
                webHostInfo);

            // Of the sync configs returned for the saved server, the one with the lowest Id is
            // used. An empty result throws a 500.
            var resultConfig = _emailServiceProxy.GetLdapSyncConfig(proxyResult.Id, webHostInfo)
                                                    .OrderBy(x => x.Id)
                                                    .FirstOrDefault();

            if (resultConfig == null)
            {
                throw new ApiException(ApiStatusCode.InternalServerError,
                    $"Not return ldapsyncconfig for server: {userEmail.EmailServer!.Id}");
            }

            // resultConfig.Id goes into LdapServerId and the saved server's Id into
            // LdapServerSyncId. The JSON is reserialized from the whole settings object, so the
            // other Api fields keep their deserialized values.
            settingsJson.Api.LdapServerId = resultConfig.Id;
            settingsJson.Api.LdapServerSyncId = proxyResult.Id;
            server.Json = JsonConvert.SerializeObject(settingsJson);

            // Saved only after both remote calls have succeeded, so an exception earlier leaves
            // the stored JSON unchanged.
            _emailServerRepository.Save(server);
        }

        /// <summary>
        /// Returns, as a materialized list, the original addresses of the user's canonical names
        /// whose Status is 0.
        /// </summary>
        public List<string> GetCanonicalNames(UserEmail userEmail)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            return _emailServiceProxy.GetCanonicalNames(userEmail.Email, settings)
                                     .Where(x => x.Status == 0)
                                     .Select(x => x.OriginalEmail)
                                     .ToList();
        }

        /// <summary>
        /// Registers canonicalName to be rewritten to the user's address. The call is blocked with
        /// GetAwaiter().GetResult(), so an ApiException reaches the catch unwrapped.
        /// </summary>
        public void AddCanonicalName(UserEmail userEmail, string canonicalName)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            try
            {
                _emailServiceProxy.AddCanonicalName(new AddCanonicalNameRequest { OriginalEmail = canonicalName,
                                                                                  RewriteTo = userEmail.Email,
                                                                                  // только регулярное выражение по почте
                                                                                  Type = 2 }, settings).GetAwaiter().GetResult();
            }
            catch (ApiException exception)
            {
                // Logs the status, the error codes, the UserEmail id and only the length of the
                // canonical name, then rethrows the same exception.
                _logger.LogWarning(exception,
                    "Внешний почтовый API вернул ошибку при добавлении canonical name. StatusCode={StatusCode}; ErrorCode={ErrorCode}; UserEmailId={UserEmailId}; CanonicalNameLength={CanonicalNameLength}",
                    (int)exception.Code,
                    exception.ErrorCodes,
                    userEmail.Id,
                    canonicalName?.Length ?? 0);
                throw;
            }
        }

        /// <summary>
        /// Removal passes the same type value as AddCanonicalName, plus the name itself. The user's
        /// record is used only for the settings lookup and for logging.
        /// </summary>
        public void DeleteCanonicalName(UserEmail userEmail, string canonicalName)
        {
            ArgumentNullException.ThrowIfNull(userEmail);

            var settings = GetWebHostSettings(userEmail);

            try
            {
                // только регулярное выражение по почте
                _emailServiceProxy.DeleteCanonicalName(2, canonicalName, settings);
            }
            catch (ApiException exception)
            {
                // Same logging as the add path, with only the name's length, followed by a
                // rethrow.
                _logger.LogWarning(exception,
                    "Внешний почтовый API вернул ошибку при удалении canonical name. StatusCode={StatusCode}; ErrorCode={ErrorCode}; UserEmailId={UserEmailId}; CanonicalNameLength={CanonicalNameLength}",
                    (int)exception.Code,
                    exception.ErrorCodes,
                    userEmail.Id,
                    canonicalName?.Length ?? 0);
                throw;
            }
        }

        /// <summary>
        /// A null or whitespace-only password throws ArgumentNullException instead of returning
        /// false. Otherwise every character must be an upper-case letter, a lower-case letter, a
        /// digit or an allowed symbol, and each of the first three classes must appear at least
        /// once.
        /// </summary>
        private static bool IsValidateApiEmailServerPassword(string password)
        {
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentNullException(nameof(password));

            // Length is checked before the loop, so "Ab1_" (4 characters) fails here without being
            // scanned.
            if (!(password.Length >= EmailServerPasswordMinLength && password.Length <= EmailServerPasswordMaxLength))
                return false;
            var hasUpper = false;
            var hasLower = false;
            var hasDigit = false;

            // For example, "Abcdef1_" sets hasUpper on A, hasLower on b through f and hasDigit on
            // 1, and '_' is in the allowed set, so it passes. "abcdefg1" has no upper-case letter
            // and fails at the end. char.IsUpper and char.IsLower accept Unicode letters, so
            // non-Latin letters count too.
            foreach (var ch in password)
            {
                if (char.IsUpper(ch)) { hasUpper = true; continue; }
                if (char.IsLower(ch)) { hasLower = true; continue; }
                if (char.IsDigit(ch)) { hasDigit = true; continue; }
                // Whitespace anywhere in the password is rejected here. The IsNullOrWhiteSpace
                // check above only catches input that is entirely whitespace.
                if (char.IsWhiteSpace(ch))
                    return false;

                if (!ApiEmailServerPasswordAllowedSpecialChars.Contains(ch))
                    return false;
            }

            // All three character classes are required; symbols are optional.
            return hasUpper && hasLower && hasDigit;
        }
    }
}
