/*
 * Authenticates users and issues access tokens. Login checks one stored password hash, with a
 * legacy hash upgrade and a per-device backup password. The MultiLogin methods go through
 * MultiLoginInternal, which adds failure throttling, SSO refusal, IP filtering and an LDAP
 * fallback. Both paths then optionally switch to a LoginAs target, register the device through
 * IDeviceManager, and build the token with GetAuthTokenEntity. Failed attempts are counted per
 * login in a cache held by the service and are checked before any password comparison, and
 * GetValidToken accepts tokens for a grace interval past their expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.Services.Entities;
using Storage.Server.Contracts.V2;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Auth
{
    public sealed class AuthTokenService : IAuthTokenService
    {
        /// <summary>
        /// Both provider names appear only as values in log messages.
        /// </summary>
        private const string LdapAuthProviderType = "LDAP";
        private const string SsoAuthProviderType = "SSO";

        private readonly IAccessTokenRepository _tokenRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IUserRepository _userRepository;
        private readonly IPasswordService _passwordService;
        private readonly IApplicationRepository _applicationRepository;
        private readonly IAuthService _tokenGeneratorService;
        private readonly OAuth20ServerService _oAuth20ServerService;
        private readonly IDeviceManager _deviceManager;
        /// <summary>
        /// Grace period used by the single-argument token checks, fixed at 24 hours.
        /// </summary>
        private readonly TimeSpan _defaultTokenExpirationInterval;
        private readonly ICustomersService _customersService;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ILdapProviderAuthService _ldapProviderAuthService;
        private readonly ILogger _logger;
        /// <summary>
        /// Failed-attempt counters keyed by login, created here per service instance.
        /// </summary>
        private readonly Cache<string, MethodCallIteration> _loginIterationCache;
        private readonly IUserService _userService;
        private readonly IIpFilterService _ipFilterService;
        private readonly IUserActionService _userActionService;
        private readonly IBusManager _busManager;

        public AuthTokenService(
            IAccessTokenRepository tokenRepository,
            IDeviceRepository deviceRepository,
            IUserRepository userRepository,
            IPasswordService passwordService,
            IApplicationRepository applicationRepository,
            IAuthService tokenGeneratorService,
            IDeviceManager deviceManager,
            ICustomersService customersService,
            ILoggerFactory loggerFactory, ICustomerSettingsService customerSettingsService, ILdapProviderAuthService ldapProviderAuthService, OAuth20ServerService oAuth20ServerService, IUserService userService, IIpFilterService ipFilterService, IUserActionService userActionService, ISingleRmqBus busManager)
        {
            _logger = loggerFactory.CreateLogger<AuthTokenService>();
            _tokenRepository = tokenRepository;
            _deviceRepository = deviceRepository;
            _userRepository = userRepository;
            _passwordService = passwordService;
            _applicationRepository = applicationRepository;
            _tokenGeneratorService = tokenGeneratorService;
            _deviceManager = deviceManager;
            _defaultTokenExpirationInterval = TimeSpan.FromHours(24);
            _customersService = customersService;
            _customerSettingsService = customerSettingsService;
            _ldapProviderAuthService = ldapProviderAuthService;
            _oAuth20ServerService = oAuth20ServerService;
            _loginIterationCache = new Cache<string, MethodCallIteration>();
            _userService = userService;
            _ipFilterService = ipFilterService;
            _userActionService = userActionService;
            _busManager = busManager;
        }

        /// <summary>
        /// Deletes by token value without first checking that the token exists.
        /// </summary>
        public void Logout(string token)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Delete token by logout");
            }
            _tokenRepository.Delete(token);
        }

        /// <summary>
        /// A token stays valid until expirationInterval after its ExpiredAt. With 24 hours, a token
        /// that expired 23 hours ago is returned, while one that expired 25 hours ago is deleted
        /// and null is returned.
        /// </summary>
        public AccessToken GetValidToken(string token, TimeSpan expirationInterval)
        {
            AccessToken accessToken = _tokenRepository.Get(token);

            if (accessToken == null || accessToken.ExpiredAt < DateTime.UtcNow.Subtract(expirationInterval))
            {
                if (accessToken != null)
                {
                    _tokenRepository.Delete(token);
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Delete token by GetValidToken");
                    }
                }

                return null;
            }

            return accessToken;
        }

        public AccessToken GetValidToken(string token)
        {
            return GetValidToken(token, _defaultTokenExpirationInterval);
        }

        public AuthTokenResponse GetAuthValidToken(string token)
        {
            return GetAuthValidToken(token, _defaultTokenExpirationInterval);
        }
        
        /// <summary>
        /// Always returns a response, and Token is null when the token is missing or stale. User is
        /// loaded only for a valid token, and Device only when the token has a DeviceId.
        /// </summary>
        public AuthTokenResponse GetAuthValidToken(string token, TimeSpan expirationInterval)
        {
            var response = new AuthTokenResponse
            {
                Token = GetValidToken(token, expirationInterval)
            };

            if (response.Token != null)
            {
                response.User = _userRepository.Get(response.Token.UserId);
            }

            if (response.Token?.DeviceId != null)
            {
                response.Device = _deviceRepository.GetById(response.Token.DeviceId.Value);
            }

            return response;
        }
        
        /// <summary>
        /// Single-account login: the user is found by login, the password is compared with the
        /// stored hash, and a token is issued for the user or for the LoginAs target.
        /// </summary>
        public AuthTokenEntity Login(ILoginCredentials credentials)
        {
            ArgumentNullException.ThrowIfNull(credentials);
            // Fails only when both Password and PasswordHash are empty.
            if (string.IsNullOrEmpty(credentials.Password) && string.IsNullOrEmpty(credentials.PasswordHash))
                ArgumentValidation.ThrowIfNullOrEmpty(credentials.Password, "credentials.Password");

            // Phone-like logins are normalized to match the stored form, and the normalized value
            // is written back to credentials.
            if (credentials.Login.IsPhone())
            {
                credentials.Login = credentials.Login.PhoneNormalize();
            }

            User user = _userRepository.Get(credentials.Login);

            if (user == null)
            {
                throw new AuthenticationException("Auth_UserNotExist");
            }

            // The ClientHash returned is the supplied PasswordHash or, when only a plain password
            // came in, the client form computed from it.
            string clientPass = credentials.PasswordHash;
            var passwordHash = _passwordService.GetHash(credentials.Password, user.Contact.ExternalId);
            var newPasswordHash = string.Empty;
            if (!string.IsNullOrEmpty(credentials.PasswordHash))
                newPasswordHash = _passwordService.GetHashNew(credentials.PasswordHash, user.Contact.ExternalId);
            else
                clientPass = _passwordService.GetClientPassword(credentials.Password);

            // Inactive users are refused with Forbidden before the password is compared, so this
            // error does not depend on the password.
            if (user.Status != UserStatus.Active)
            {
                throw new ApiException(ApiStatusCode.Forbidden, "Auth_UserIsBlocked"); // "User is Blocked" for old clients
            }

            Device device = _deviceRepository.GetByUid(credentials.DeviceId, user.Id);

            // The password is accepted when the stored hash equals the salted hash of the plain
            // password or the new-style hash of the supplied PasswordHash. Otherwise the legacy
            // formats and then the device password are tried.
            if (!string.Equals(user.PasswordHash, passwordHash, StringComparison.Ordinal) && !string.Equals(user.PasswordHash, newPasswordHash, StringComparison.Ordinal))
            {
                // Хэш для учетных записей, созданных до внедрения нового механизма хэширования
                var oldHash = credentials.Password.GetPasswordHash();
                var passwordByEmailHash = _passwordService.GetHashDefault(credentials.Password, user.Contact.ExternalId);
                if (oldHash.Equals(user.PasswordHash, StringComparison.Ordinal) || user.PasswordHash.Equals(passwordByEmailHash, StringComparison.Ordinal))
                {
                    user.PasswordHash = passwordHash; //из БД хэш пароля далее не используется, но обновляется, чтобы подобная проверка выполнялась лишь однажды
                    _userRepository.UpdatePassword(user.Id, passwordHash);
                }
                else
                {
                    // проверка устройства, если используется пароль запасного входа
                    if (!string.Equals(device?.PasswordHash, passwordHash, StringComparison.Ordinal))
                    {
                        throw new AuthenticationException("Auth_PasswordIncorrect");
                    }
                }
            }

            // Impersonation requires the caller to be an admin for the target's customer, and a
            // non-super-admin may not become a super admin. From here on the token is issued for
            // the target.
            if (!string.IsNullOrWhiteSpace(credentials.LoginAs))
            {
                User loginAsUser = _userRepository.Get(credentials.LoginAs);
                if (loginAsUser == null)
                {
                    throw new AuthenticationException("Auth_UserNotExist");
                }

                if (!_customersService.IsAdmin(user.Roles, loginAsUser.CustomerId))
                {
                    throw new AuthenticationException("Auth_WrongCustomerId");
                }

                if (!user.IsSuperAdmin() && loginAsUser.IsSuperAdmin())
                {
                    throw new AuthenticationException("Auth_AsSuperAdmin");
                }

                user = loginAsUser;
            }
            
            // The device is registered for the final user, which after LoginAs is the target
            // rather than the caller whose device was checked above.
            device = _deviceManager.GetOrAddDevice(credentials, user.Id);
            var result = GetAuthTokenEntity(user, device, credentials.Ip, credentials.SystemName);
            credentials.UserId = user.Id;
            result.ClientHash = clientPass;
            return result;
        }

        /// <summary>
        /// Issues a token and activates the device, with no password check of its own.
        /// </summary>
        public AuthTokenEntity LoginSms(User user, Device device)
        {
            var result = GetAuthTokenEntity(user, device);
            _deviceManager.ActivateDevice(device.GetDeactivateRequest());
            return result;
        }
        
        /// <summary>
        /// Tokens are always created for the application registered as "api". ip and systemName
        /// default to empty strings.
        /// </summary>
        public AuthTokenEntity GetAuthTokenEntity(User user, Device device, string ip = "", string systemName = "")
        {
            ArgumentNullException.ThrowIfNull(user);

            var application = _applicationRepository.Find("api");
            var accessToken = _tokenGeneratorService.CreateToken(application, user, device, ip, systemName);
            
            var result = new AuthTokenEntity
            {
                Id = accessToken.Id,
                AuthToken = accessToken.Token,
                RefreshToken = accessToken.RefreshToken,
                UserId = user.Id,
                User = user,
                ExpiredAt = accessToken.ExpiredAt
            };
            return result;
        }

        /// <summary>
        /// Старый метод проверки и получения нового токена в обмен на истекший/несуществующий (устарел)
        /// </summary>
        /// <param name="request"></param>
        public AuthTokenEntity GetAuthTokenRefresh(GetAuthTokenRefreshData request)
        {
            // Only the refresh token is compared, and the old token's expiry is not checked. The
            // old token is deleted before the new one is issued, and a token without DeviceId
            // looks up device id -1.
            ArgumentNullException.ThrowIfNull(request);

            AccessToken token = _tokenRepository.Get(request.AuthToken);

            if (token == null || token.RefreshToken != request.RefreshToken)
            {
                // Такого базового токена больше нет или у него не совпал toke_refresh_token (devicesecret)
                return null;
            }

            // базовый токен устарел, надо удалить его
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Delete token by GetAuthTokenRefresh");
            }
            _tokenRepository.Delete(request.AuthToken);

            User user = _userRepository.Get(token.UserId);
            Device device = _deviceRepository.GetById(token.DeviceId.GetValueOrDefault(-1));

            return LoginSms(user, device);
        }

        public AuthTokenEntity MultiLogin(ILoginCredentials credentials)
            => MultiLoginWithContext(credentials).Token;

        /// <summary>
        /// Runs the full MultiLoginInternal check, then issues the token. clientHash starts as the
        /// supplied PasswordHash and is replaced when a plain password is verified locally.
        /// </summary>
        public MultiLoginTokenResult MultiLoginWithContext(ILoginCredentials credentials)
        {
            ArgumentNullException.ThrowIfNull(credentials);
            var clientHash = credentials.PasswordHash;
            var user = MultiLoginInternal(credentials, ref clientHash, out var actor);
            user.ApiContext = credentials.ApiContext;
            
            var device = _deviceManager.GetOrAddDevice(credentials, user.Id);
            var result = GetAuthTokenEntity(user, device, credentials.Ip, credentials.SystemName);
            credentials.UserId = user.Id;
            result.ClientHash = clientHash;
            // The impersonation context is filled only for LoginAs. It records the authenticated
            // actor alongside the target the token was issued for.
            ImpersonationAuthContext impersonation = null;
            if (!string.IsNullOrWhiteSpace(credentials.LoginAs))
            {
                impersonation = new ImpersonationAuthContext
                {
                    ActorUserId = actor.Id,
                    ActorName = actor.Name,
                    ActorLogin = actor.Login,
                    TargetUserId = user.Id,
                    TargetName = user.Name,
                    TargetLogin = user.Login,
                    TargetCustomerId = user.CustomerId
                };
            }

            return new MultiLoginTokenResult
            {
                Token = result,
                Impersonation = impersonation
            };
        }

        /// <summary>
        /// Applies the same credential checks, but the token comes from the OAuth 2.0 service for
        /// the given application. No device is registered, and the actor is discarded.
        /// </summary>
        public AccessToken MultiLoginAuth20(ILoginCredentials credentials, Application application)
        {
            ArgumentNullException.ThrowIfNull(credentials);
            var clientHash = credentials.PasswordHash;
            var user = MultiLoginInternal(credentials, ref clientHash, out var _);
            user.ApiContext = credentials.ApiContext;
            return _oAuth20ServerService.CreateToken(user, application);
        }

        /// <summary>
        /// Returns the user the token is for and, through actor, the user who actually
        /// authenticated. The order is lookup, attempt limit, SSO refusal, IP filter, then local
        /// password or LDAP, then LoginAs.
        /// </summary>
        private User MultiLoginInternal(ILoginCredentials credentials, ref string clientHash, out User actor)
        {
            ArgumentNullException.ThrowIfNull(credentials);
            ArgumentValidation.ThrowIfNull(credentials.Login, nameof(credentials.Login));
            if (credentials.Password == null && credentials.PasswordHash == null)
                ArgumentValidation.ThrowIfNull(credentials.Password, nameof(credentials.Password));
            ArgumentValidation.ThrowIfNull(credentials?.DeviceId, nameof(credentials.DeviceId));
            // Applications that send no type are recorded as "empty".
            if (string.IsNullOrEmpty(credentials.ApplicationType))
                credentials.ApplicationType = "empty";

            // Lowercasing happens before the lookup and before the login is used as the
            // attempt-counter key, so "User" and "user" share one counter.
            credentials.Login = credentials.Login.ToLowerInvariantLocal();
            
            var user = GetUser(credentials);

            // The limit is checked before any password work, so a locked-out login is refused even
            // with the right password.
            CheckAuthAttemptsCount(credentials, user);

            CustomerWithSettings ldapCustomer = null;
            // For an unknown login, the LDAP customer is picked by CustomerCode, matched
            // case-insensitively against Company, or else as the only LDAP-enabled customer. With
            // two LDAP customers and no code the login is refused. With none, ldapCustomer stays
            // null and the login ends as Auth_UserNotExist.
            if (user == null)
            {
                var customerCount = _customerSettingsService.GetAll().ToList();
                var ldapCount = customerCount.Count(x => x?.Settings?.Ldap is { Enabled: true });
                if (string.IsNullOrEmpty(credentials.CustomerCode) && ldapCount > 1)
                {
                    IncrementErrorAuthAttemptsCount(credentials);
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"User not found and Ldap {ldapCount}");
                }

                if (!string.IsNullOrEmpty(credentials.CustomerCode))
                {
                    ldapCustomer = customerCount.FirstOrDefault(x => string.Equals(x.Customer.Company, credentials.CustomerCode, StringComparison.InvariantCultureIgnoreCase));
                }
                else if (ldapCount == 1)
                {
                    ldapCustomer = customerCount.First(x => x?.Settings?.Ldap is { Enabled: true });
                }
            }

            // SSO users may not log in with a password at all, and are refused before the IP
            // filter and the password check.
            if (user != null && user.Type == UserType.Sso)
            {
                IncrementErrorAuthAttemptsCount(credentials);
                _logger.LogWarning("Вход по паролю для SSO-пользователя запрещен. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}", SsoAuthProviderType, user.Id, credentials.Login);
                throw new AuthenticationException("Auth_PasswordIncorrect");
            }

            Storage.Server.Services.Settings.Entities.CustomerSetting.CustomerSettingDataModel settings = null;
            Customer authenticationCustomer = null;

            // External users take settings from their authentication customer, which may be the
            // parent customer.
            if (user != null && IsExternalPasswordAuthenticationRequired(user))
            {
                authenticationCustomer = GetAuthenticationCustomer(user);
                settings = _customerSettingsService.Get(authenticationCustomer.Id);
            }
            
            // Known users are filtered by IP before their password is tested.
            if (user != null && !_ipFilterService.CheckIp(user, credentials.Ip))
            {
                throw new AuthenticationException("Auth_PasswordIncorrect");
            }
            var isLdapUser = user?.Type == UserType.Ldap;
            // Short-circuiting makes AuthByPassword run only for known non-LDAP users. LDAP users
            // always enter this branch, and a failed local password also falls into it.
            if (user == null || isLdapUser || !AuthByPassword(credentials, user, ref clientHash))
            {
                if (user != null)
                {
                    // если по какой-то причине для пользователя стал не найден конфиг у клиента то можно получить другой конфиг (сделано для тестирования на демо)
                    authenticationCustomer ??= GetAuthenticationCustomer(user);
                    settings ??= _customerSettingsService.Get(authenticationCustomer.Id);
                }
                else if(ldapCustomer != null)
                {
                    authenticationCustomer = ldapCustomer.Customer;
                    settings = ldapCustomer.Settings;
                }
                
                // LDAP is tried only when the chosen settings enable it. Otherwise LDAP users are
                // refused and everyone else fails with the usual errors.
                if (settings is { Ldap.Enabled: true })
                {
                    // LDAP needs the plain password, so a hash-only login cannot pass this branch.
                    if (string.IsNullOrEmpty(credentials.Password))
                    {
                        IncrementErrorAuthAttemptsCount(credentials);
                        _logger.LogWarning("LDAP-авторизация без переданного пароля отклонена. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}", LdapAuthProviderType, user?.Id, credentials.Login);
                        throw new AuthenticationException("Auth_PasswordIncorrect");
                    }

                    try
                    {
                        // LoginLdap, when given, replaces the login name sent to the directory.
                        var login = credentials.LoginLdap ?? credentials.Login;
                        if (user != null)
                        {
                            // в контекстных данных фиксируется сценарий запроса из профиля пользователя, далее это значение пробрасывается в метод синхронизации ldap данных
                            user.ApiContext = credentials.ApiContext;
                        }

                        ChatUserShort userLdap = _ldapProviderAuthService.Login(login, credentials.Password, settings.Ldap, authenticationCustomer, user);
                        if (userLdap == null)
                            throw new AuthenticationException("Auth_PasswordIncorrect");

                        // The user is re-read by the id the LDAP service returned, which also
                        // covers logins unknown before this call. The IP filter is then applied to
                        // that user.
                        user = _userRepository.Get(userLdap.Id);
                        if (user == null)
                            throw new AuthenticationException("Auth_UserNotExist");

                        if (!_ipFilterService.CheckIp(user, credentials.Ip))
                        {
                            throw new AuthenticationException("Auth_PasswordIncorrect");
                        }

                        // фиксация последних учетных данных для будущей отложенной синхронизации почты
                        _busManager.Publish(new UpdateEmailLdapPasswordMessage
                        {
                            UserId = user.Id,
                            Password = credentials.Password
                        });

                        _logger.LogInformation("Вход через LDAP выполнен. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}", LdapAuthProviderType, user.Id, login);
                    }
                    catch (Exception exception)
                    {
                        // Every failure in the LDAP branch, including IP refusal and errors after
                        // the directory check, counts as a failed attempt before being rethrown.
                        IncrementErrorAuthAttemptsCount(credentials);
                        _logger.LogWarning(exception, "Ошибка авторизации через LDAP. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}; Reason:{Reason}", LdapAuthProviderType, user?.Id, credentials.Login, exception.GetType().Name);
                        throw;
                    }
                }
                else if (isLdapUser)
                {
                    // An LDAP user cannot fall back to a local password when LDAP is disabled in
                    // the settings.
                    IncrementErrorAuthAttemptsCount(credentials);
                    _logger.LogWarning("LDAP-пользователь не может быть авторизован без активной LDAP-проверки. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}", LdapAuthProviderType, user.Id, credentials.Login);
                    throw new AuthenticationException("Auth_PasswordIncorrect");
                }
                else
                {
                    // A known user with a wrong password counts one failure, and gets a failure
                    // entry in the action log only when UserActionType is set. An unknown login
                    // ends as Auth_UserNotExist.
                    if (user != null)
                    {
                        var list = new List<UserActionData>();
                        IncrementErrorAuthAttemptsCount(credentials);
                        if (credentials.UserActionType.HasValue)
                        {
                            list.Add(new UserActionData
                            {
                                Date = DateTime.UtcNow,
                                EntityType = EntityTypes.Employee,
                                EntityId = user.Id,
                                Type = (UserActionType)credentials.UserActionType.Value,
                                UserId = user.Id,
                                Description = "Ошибка авторизации",
                                Obj = new UserActionJsonBase
                                {
                                    Context = credentials.ApiContext
                                },
                            });
                            _userActionService.Save(list);
                        }
                        
                        throw new AuthenticationException("Auth_PasswordIncorrect");
                    }

                    IncrementErrorAuthAttemptsCount(credentials);
                    throw new AuthenticationException("Auth_UserNotExist");
                }
            }

            // actor keeps the authenticated user even when LoginAs replaces user below.
            actor = user;
            //password already checked
            if (!string.IsNullOrWhiteSpace(credentials.LoginAs))
            {
                // The rules match Login, but here only a missing target counts as a failed
                // attempt; refused admin checks do not.
                User loginAsUser = _userRepository.Get(credentials.LoginAs);
                if (loginAsUser == null)
                {
                    IncrementErrorAuthAttemptsCount(credentials);
                    throw new AuthenticationException("Auth_UserNotExist");
                }
                
                if (!_customersService.IsAdmin(user.Roles, loginAsUser.CustomerId))
                {
                    throw new AuthenticationException("Auth_WrongCustomerId");
                }

                if (!user.IsSuperAdmin() && loginAsUser.IsSuperAdmin())
                {
                    throw new AuthenticationException("Auth_AsSuperAdmin");
                }

                user = loginAsUser;
            }
            
            return user;
        }

        /// <summary>
        /// Only reads the counters, which IncrementErrorAuthAttemptsCount writes. No entry means no
        /// recorded failures.
        /// </summary>
        private void CheckAuthAttemptsCount(ILoginCredentials credentials, User user)
        {
            var key = credentials.Login;
            var iteration = _loginIterationCache[key];
            if (iteration == null)
                return;

            // For unknown logins, after six recorded failures the next attempt is refused with
            // TooManyRequests and code 52008.
            if (user == null && iteration.Count > 5)
            {
                throw new ApiException(ApiStatusCode.TooManyRequests, 52008, "User try auth to many times: " + key);
            }

            if (user != null)
            {
                var customerSettingsService = _customerSettingsService.Get(user.CustomerId);
                // With PassEnterCount enabled and Count 3, three recorded failures make 2 < 3 true
                // on the next attempt. The user is then set SilentBlocked and the request is
                // refused.
                if (customerSettingsService.PassEnterCount?.Enabled == true && customerSettingsService.PassEnterCount.Count - 1 < iteration.Count)
                {
                    _userService.ChangeStatus((long)user.Id, UserStatus.SilentBlocked);
                    throw new ApiException(ApiStatusCode.TooManyRequests, 52008, "User try auth to many times: " + key);
                }
            }
        }

        /// <summary>
        /// The entry is created with the lifetime argument 60 on the first failure only. Later
        /// failures just increment it without calling SetValue again.
        /// </summary>
        private void IncrementErrorAuthAttemptsCount(ILoginCredentials credentials)
        {
            var key = credentials.Login;
            var iteration = _loginIterationCache[key];
            if (iteration == null)
            {
                iteration = new MethodCallIteration(key);
                _loginIterationCache.SetValue(key, iteration, 60);
            }
            iteration.Increment();
        }

        /// <summary>
        /// Looks the user up by login, then by email, then by normalized phone. The normalized
        /// phone is written back to credentials.Login, so the attempt counter then uses that form.
        /// </summary>
        private User GetUser(ILoginCredentials credentials)
        {
            var user = _userRepository.Get(credentials.Login);
            if (user == null)
                _userRepository.Get(credentials.Login.ToLowerInvariantLocal()); // Почта может содержать заглавные буквы

            if (user == null)
                user = _userRepository.GetByEmail(credentials.Login);

            if (user == null && credentials.Login.IsPhone())
            {
                credentials.Login = credentials.Login.PhoneNormalize();
                user = _userRepository.Get(credentials.Login);
            }

            return user;
        }

        /// <summary>
        /// Only LDAP and SSO users need external password checks, and null counts as no.
        /// </summary>
        private static bool IsExternalPasswordAuthenticationRequired(User user)
        {
            if (user == null)
            {
                return false;
            }
            return user.Type == UserType.Ldap || user.Type == UserType.Sso;
        }

        /// <summary>
        /// Customers with IsParentSettings authenticate with their parent's settings, and the flag
        /// without a ParentId keeps the customer itself. A customer missing at either lookup throws
        /// NotFound.
        /// </summary>
        private Customer GetAuthenticationCustomer(User user)
        {
            var customer = _customersService.GetById(user.CustomerId);
            
            if (customer != null && customer.IsParentSettings)
            {
                if (customer.ParentId.HasValue)
                {
                    customer = _customersService.GetById(customer.ParentId.Value);
                }
            }

            if (customer == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Customer not found {user.CustomerId}, for user {user.Id}");
            }

            return customer;
        }

        /// <summary>
        /// Returns false for a wrong password instead of throwing, and throws only for inactive
        /// users. A legacy hash match rewrites the stored hash.
        /// </summary>
        private bool AuthByPassword(ILoginCredentials credentials, User user, ref string clientHash)
        {
            if (user.Status != UserStatus.Active)
            {
                throw new ApiException(ApiStatusCode.Forbidden, "Auth_UserIsBlocked"); // "User is Blocked" for old clients
            }
            
            // An encrypted password arrives as Base64, is decrypted, and replaces Password for
            // every check below. Invalid Base64 throws FormatException.
            if (!string.IsNullOrEmpty(credentials.CryptedPassword))
            {
                var cryptedPass = Convert.FromBase64String(credentials.CryptedPassword);
                credentials.Password = _oAuth20ServerService.DeCrypt(cryptedPass);
            }
            // clientHash is updated through the ref only when a plain password is used. A supplied
            // PasswordHash is left as the returned ClientHash.
            var passwordHash = _passwordService.GetHash(credentials.Password, user.Contact.ExternalId);
            var newPasswordHash = string.Empty;
            if (!string.IsNullOrEmpty(credentials.PasswordHash))
                newPasswordHash = _passwordService.GetHashNew(credentials.PasswordHash, user.Contact.ExternalId);
            else
            {
                clientHash = _passwordService.GetClientPassword(credentials.Password);
            }

            var device = _deviceRepository.GetByUid(credentials.DeviceId, user.Id);

            // The password is accepted if the stored hash equals the salted hash of the password,
            // the client hash when no PasswordHash was sent, or the new-style hash of the sent
            // PasswordHash.
            if (!string.Equals(user.PasswordHash, passwordHash, StringComparison.Ordinal) &&
                (!string.IsNullOrEmpty(credentials.PasswordHash) || !string.Equals(user.PasswordHash, clientHash, StringComparison.Ordinal)) &&
                !string.Equals(user.PasswordHash, newPasswordHash, StringComparison.Ordinal))
            {
                // Хэш для учетных записей, созданных до внедрения нового механизма хэширования
                var oldHash = credentials.Password.GetPasswordHash();
                var passwordByEmailHash = _passwordService.GetHashDefault(credentials.Password, user.Contact.ExternalId);
                // A match in an old format upgrades the stored hash, so later logins pass the
                // first comparison.
                if (oldHash.Equals(user.PasswordHash, StringComparison.Ordinal) || user.PasswordHash.Equals(passwordByEmailHash, StringComparison.Ordinal))
                {
                    _logger.LogWarning("Old hash User {UserId}; UpdatePassword", user.Id);
                    user.PasswordHash = passwordHash; //из БД хэш пароля далее не используется, но обновляется, чтобы подобная проверка выполнялась лишь однажды
                    _userRepository.UpdatePassword(user.Id, passwordHash);
                }
                else
                {
                    // проверка устройства, если используется пароль запасного входа
                    if (!string.Equals(device?.PasswordHash, passwordHash, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
