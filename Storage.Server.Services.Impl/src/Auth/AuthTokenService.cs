/*
 * Authenticates users by password, device password or an LDAP directory, and issues, validates,
 * refreshes and revokes access tokens. Login and MultiLoginInternal both check the submitted
 * password against hashes computed with the user's contact external id, and both rewrite a legacy
 * hash to the current scheme when it matches. MultiLoginInternal also enforces per-login attempt
 * limits, IP filtering and impersonation rules. Its result is turned into a device-bound token by
 * GetAuthTokenEntity or into an OAuth 2.0 token. Failed multi-login attempts are counted per login
 * in a cache owned by this service. Validation and logout act on the linked user session instead
 * of the bare token when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.Services.Entities;
using Storage.Server.Contracts.V2;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Validation;
using Storage.Server.Services.Auth.Exceptions;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;
using Storage.Server.Services.Auth;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Auth
{
    /// <summary>
    /// Disposable only so that the login attempt cache it creates is released with it.
    /// </summary>
    public sealed class AuthTokenService : IAuthTokenService, IDisposable
    {
        /// <summary>
        /// Provider label written into structured log entries for directory logins.
        /// </summary>
        private const string LdapAuthProviderType = "LDAP";
        private const string SsoAuthProviderType = "SSO";
        private readonly IConnectionRepository _connectionRepository;
        private readonly ILogger _logger;
        private readonly IAccessTokenRepository _tokenRepository;
        private readonly IUserSessionRepository _sessionRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IUserRepository _userRepository;
        private readonly IPasswordService _passwordService;
        private readonly IApplicationRepository _applicationRepository;
        private readonly IAuthService _tokenGeneratorService;
        private readonly OAuth20ServerService _oAuth20ServerService;
        private readonly Storage.Server.Contracts.V2.IDeviceManager _deviceManager;
        /// <summary>
        /// Grace period after a token's ExpiredAt during which GetValidToken still accepts it.
        /// </summary>
        private readonly TimeSpan _defaultTokenExpirationInterval;
        private readonly ICustomersService _customersService;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ILdapProviderAuthService _ldapProviderAuthService;
        /// <summary>
        /// Failed multi-login attempt counters, keyed by the login string as it stands after
        /// lowercasing and phone normalization.
        /// </summary>
        private readonly Cache<string, MethodCallIteration> _loginIterationCache;
        private readonly IUserService _userService;
        private readonly IIpFilterService _ipFilterService;
        private readonly IUserActionService _userActionService;
        private readonly IBusManager _busManager;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;

        public AuthTokenService(
            IAccessTokenRepository tokenRepository,
            IDeviceRepository deviceRepository,
            IUserRepository userRepository,
            IPasswordService passwordService,
            IApplicationRepository applicationRepository,
            IAuthService tokenGeneratorService,
            Storage.Server.Contracts.V2.IDeviceManager deviceManager,
            ICustomersService customersService,
            ILoggerFactory loggerFactory,
            ICustomerSettingsService customerSettingsService,
            ILdapProviderAuthService ldapProviderAuthService,
            OAuth20ServerService oAuth20ServerService,
            IUserService userService,
            IIpFilterService ipFilterService,
            IUserActionService userActionService,
            ISingleRmqBus busManager,
            IUserSessionRepository sessionRepository,
            ICustomerScopeAccessService customerScopeAccessService,
            IConnectionRepository connectionRepository)
        {
            _connectionRepository = connectionRepository;
            _logger = loggerFactory.CreateLogger<AuthTokenService>();
            _tokenRepository = tokenRepository;
            _sessionRepository = sessionRepository ?? throw new ArgumentNullException(nameof(sessionRepository));
            _deviceRepository = deviceRepository;
            _userRepository = userRepository;
            _passwordService = passwordService;
            _applicationRepository = applicationRepository;
            _tokenGeneratorService = tokenGeneratorService;
            _deviceManager = deviceManager;
            // 24 hours, so a token with ExpiredAt 10:00 on one day is accepted until 10:00 the
            // next day, provided its status and session allow it.
            _defaultTokenExpirationInterval = TimeSpan.FromHours(24);
            _customersService = customersService;
            _customerSettingsService = customerSettingsService;
            _ldapProviderAuthService = ldapProviderAuthService;
            _oAuth20ServerService = oAuth20ServerService;
            // The service creates this cache itself and disposes it in Dispose.
            _loginIterationCache = new Cache<string, MethodCallIteration>();
            _userService = userService;
            _ipFilterService = ipFilterService;
            _userActionService = userActionService;
            _busManager = busManager;
            _customerScopeAccessService = customerScopeAccessService;
        }

		/// <summary>
		/// Chooses one of four outcomes. A token managed as a session has its connection revoked. A
		/// token linked to a session has that session revoked. A token with an absolute session
		/// expiry but no session left is reported as expired. Anything else, including an unknown
		/// token string, is passed to Delete.
		/// </summary>
		public void Logout(string token)
		{
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Delete token by logout");
			}

			var accessToken = _tokenRepository.Get(token);
			// This check comes first, so session-managed tokens never reach the session lookup or
			// the plain delete below.
			if (accessToken?.CanManageAsSession == true)
			{
				_connectionRepository.RevokeConnections(accessToken.UserId, new[] { accessToken.Id }, null, false, true);
				return;
			}

			var session = accessToken != null ? _sessionRepository.GetSessionByTokenId(accessToken.Id) : null;
			if (session != null)
			{
				_sessionRepository.RevokeSession(session.Id, DateTime.UtcNow);
				return;
			}

			// Such a token belonged to a session that no longer exists, so it is rejected rather
			// than silently deleted.
			if (accessToken?.SessionAbsoluteExpiresAt != null)
			{
				throw new TokenExpiredException();
			}

			_tokenRepository.Delete(token);
		}

        /// <summary>
        /// Returns null for any token that cannot be used. A token past its grace period is also
        /// removed, through its session when it has one. Rejections caused by session state only
        /// return null and leave the data untouched.
        /// </summary>
        private AccessToken GetValidToken(string token, TimeSpan expirationInterval)
        {
            var accessToken = _tokenRepository.Get(token);
            var timeNow = DateTime.UtcNow;
            var session = accessToken != null ? _sessionRepository.GetSessionByTokenId(accessToken.Id) : null;
            // A token created with an absolute session expiry is only valid while its session
            // record exists.
            if (accessToken?.SessionAbsoluteExpiresAt != null && session == null)
                return null;

            // The session must be active, not past its absolute expiry, and match the token's
            // user, application and device. The token's status must also be acceptable.
            // accessToken is non-null here because a session is looked up only for an existing
            // token.
            if (session != null &&
                (!AccessTokenValidity.IsStatusAcceptable(accessToken, timeNow) ||
                 session.Status != UserSessionStatus.Active ||
                 session.UserId != accessToken!.UserId ||
                 session.ApplicationId != accessToken.ApplicationId ||
                 session.DeviceId != accessToken.DeviceId ||
                 session.AbsoluteExpiresAt <= timeNow))
            {
                return null;
            }

            // The grace window is subtracted from now. With the 24 hour default, a token whose
            // ExpiredAt is 10:00 is rejected from 10:00 the following day. That is when ExpiredAt
            // becomes earlier than now minus 24 hours.
            if (accessToken == null || accessToken.ExpiredAt < timeNow.Subtract(expirationInterval))
            {
                if (accessToken != null)
                {
                    if (session != null)
                    {
                        _sessionRepository.RevokeSession(session.Id, timeNow);
                    }
                    else
                    {
                        _tokenRepository.Delete(token);
                    }
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Delete token {TokenId} by GetValidToken", accessToken.Id);
                    }
                }
                return null;
            }
            // Even within the grace window, the token's status must still be acceptable at the
            // current time.
            if (!AccessTokenValidity.IsStatusAcceptable(accessToken, DateTime.UtcNow))
                return null;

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
        /// User and device are loaded only for a valid token. Device stays null when the token has
        /// no device id, so callers test Token before reading the rest.
        /// </summary>
        private AuthTokenResponse GetAuthValidToken(string token, TimeSpan expirationInterval)
        {
            var response = new AuthTokenResponse
            {
                Token = GetValidToken(token, expirationInterval)
            };
            if (response.Token != null)
                response.User = _userRepository.Get(response.Token.UserId);
            if (response.Token?.DeviceId != null)
                response.Device = _deviceRepository.GetById(response.Token.DeviceId.Value);
            return response;
        }

        /// <summary>
        /// Single-login path. Unlike MultiLoginInternal, it does not count failed attempts, does
        /// not filter by IP and does not fall back to LDAP.
        /// </summary>
        public AuthTokenEntity Login(ILoginCredentials credentials)
        {
            ArgumentNullException.ThrowIfNull(credentials);
            // A client may send either a plain password or a client-side hash. The argument error
            // is raised only when both are missing.
            if (string.IsNullOrEmpty(credentials.Password) && string.IsNullOrEmpty(credentials.PasswordHash))
            {
                ArgumentValidation.ThrowIfNullOrEmpty(credentials.Password, $"{nameof(credentials)}.Password");
            }

            if (credentials.Login.IsPhone())
                credentials.Login = credentials.Login.NormalizePhone();

            var user = _userRepository.Get(credentials.Login);
            if (user == null)
                throw new AuthenticationException(ErrorTypes.Auth_UserNotExist.ToString());

            // password ends up as the client hash returned in ClientHash. When only a plain
            // password was sent, it is derived from that password instead.
            var password = credentials.PasswordHash;
            var hashPassword = _passwordService.GetHash(credentials.Password, user.Contact.ExternalId);
            var hashNewPassword = string.Empty;

            if (!string.IsNullOrEmpty(credentials.PasswordHash))
            {
                hashNewPassword = _passwordService.GetHashNew(credentials.PasswordHash, user.Contact.ExternalId);
            }
            else
            {
                password = _passwordService.GetClientPassword(credentials.Password);
            }

            // The status check happens after hashing, so an inactive user gets the blocked error
            // whether or not the password was right.
            if (user.Status != UserStatus.Active)
            {
                throw new ApiException(ApiStatusCode.Forbidden, ErrorTypes.Auth_UserIsBlocked.ToString());
            }

            // Looked up before the hash comparison, because a device may carry its own password
            // that is accepted when the user's password does not match.
            var device = _deviceRepository.GetByUid(credentials.DeviceId, user.Id);

            // hashNewPassword stays empty unless a client hash was sent, and IsHashMatch never
            // matches an empty value.
            if (!IsHashMatch(user.PasswordHash, hashPassword) && !IsHashMatch(user.PasswordHash, hashNewPassword))
            {
                var hashMd5 = credentials.Password.GetPasswordHash();
                var hashDefault = _passwordService.GetHashDefault(credentials.Password, user.Contact.ExternalId);

                // Legacy hashes (GetPasswordHash and the default scheme) are accepted only when a
                // current hash could be computed. On a match, the stored hash is replaced so the
                // next login matches directly.
                if (!string.IsNullOrEmpty(hashPassword)
                    && (IsHashMatch(user.PasswordHash, hashMd5) || IsHashMatch(user.PasswordHash, hashDefault)))
                {
                    user.PasswordHash = hashPassword;
                    _userRepository.UpdatePassword(user.Id, hashPassword);
                }
                else
                {
                    // Last resort: the device's own password hash. A match marks the resulting
                    // token source as DevicePassword in the API context.
                    if (!IsHashMatch(device?.PasswordHash, hashPassword))
                        throw new AuthenticationException(ErrorTypes.Auth_PasswordIncorrect.ToString());

                    credentials.ApiContext ??= new ApiContext();
                    credentials.ApiContext.TokenSource = AccessTokenSource.DevicePassword;
                }
            }

            // Impersonation. The authenticated user must be an admin for the target's customer. A
            // user without global access may not impersonate one who has it. The token is then
            // issued for the target.
            if (!string.IsNullOrWhiteSpace(credentials.LoginAs))
            {
                var loginAsUser = _userRepository.Get(credentials.LoginAs);
                if (loginAsUser == null)
                    throw new AuthenticationException(ErrorTypes.Auth_UserNotExist.ToString());
                if (!_customersService.IsAdmin(user.Roles, loginAsUser.CustomerId))
                    throw new AuthenticationException(ErrorTypes.Auth_WrongCustomerId.ToString());
                if (!IsGlobalAdmin(user) && IsGlobalAdmin(loginAsUser))
                    throw new AuthenticationException(ErrorTypes.Auth_AsSuperAdmin.ToString());
                user = loginAsUser;
            }

            user.ApiContext = credentials.ApiContext;
            // This replaces the device found earlier; the device the token is bound to is created
            // here if it does not exist yet.
            device = _deviceManager.GetOrAddDevice(credentials, user.Id);

            var result = GetAuthTokenEntity(user, device, credentials.Ip, credentials.SystemName);
            credentials.UserId = user.Id;
            result.ClientHash = password;
            return result;
        }

        /// <summary>
        /// Issues the token before the device activation call, so a failure there leaves an issued
        /// token behind.
        /// </summary>
        public AuthTokenEntity LoginSms(User user, Device device)
        {
            var response = GetAuthTokenEntity(user, device);
            _deviceManager.ActivateDevice(device.GetDeactivateRequest());
            return response;
        }

        /// <summary>
        /// Common token factory for the device-based login paths. Tokens are always created for the
        /// application found under the name "api". Ip and systemName default to empty strings.
        /// </summary>
        public AuthTokenEntity GetAuthTokenEntity(User user, Device device, string ip = "", string systemName = "")
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            var application = _applicationRepository.Find("api");
            var token = _tokenGeneratorService.CreateToken(application, user, device, ip, systemName);

            var response = new AuthTokenEntity
            {
                Id = token.Id,
                AuthToken = token.Token,
                RefreshToken = token.RefreshToken,
                UserId = user.Id,
                User = user,
                ExpiredAt = token.ExpiredAt
            };

            return response;
        }

		/// <summary>
		/// Refreshes only when the stored token exists and is active, and its refresh token and
		/// user id match the request. Otherwise, or when the generator reports the token expired or
		/// invalid, it returns null. Any other exception propagates.
		/// </summary>
		public AuthTokenEntity GetAuthTokenRefresh(GetAuthTokenRefreshData request)
		{
			ArgumentNullException.ThrowIfNull(request, nameof(request));

			var token = _tokenRepository.Get(request.AuthToken);
			if (token == null
				|| token.Status != AccessTokenStatus.Active
				|| token.RefreshToken != request.RefreshToken
				|| token.UserId != request.UserId)
				return null;

			try
			{
				var newToken = _tokenGeneratorService.RefreshToken(request.AuthToken, request.RefreshToken);

				var response = new AuthTokenEntity
				{
					Id = newToken.Id,
					AuthToken = newToken.Token,
					RefreshToken = newToken.RefreshToken,
					UserId = newToken.UserId,
					User = _userRepository.Get(newToken.UserId),
					ExpiredAt = newToken.ExpiredAt
				};

				return response;
			}
			catch (TokenExpiredException)
			{
				return null;
			}
			catch (InvalidTokenException)
			{
				return null;
			}
		}

        public AuthTokenEntity MultiLogin(ILoginCredentials credentials)
        {
            return MultiLoginWithContext(credentials).Token;
        }

        /// <summary>
        /// clientHash starts as the hash the client sent. It is replaced only when local password
        /// auth ran on a plain password, so an LDAP login returns the original value.
        /// </summary>
        public MultiLoginTokenResult MultiLoginWithContext(ILoginCredentials credentials)
        {
            ArgumentNullException.ThrowIfNull(credentials, nameof(credentials));
            string clientHash = credentials.PasswordHash;
            var user = MultiLoginInternal(credentials, ref clientHash, out var actor);
            user.ApiContext = credentials.ApiContext;
            var device = _deviceManager.GetOrAddDevice(credentials, user.Id);

            var result = GetAuthTokenEntity(user, device, credentials.Ip, credentials.SystemName);
            credentials.UserId = user.Id;
            result.ClientHash = clientHash;
            ImpersonationAuthContext impersonation = null;
            // actor is the authenticated user and user is the impersonated target. Both are
            // recorded so the caller can attribute actions to the real actor.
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
        /// Same authentication as MultiLoginWithContext, but issues an OAuth 2.0 token. It
        /// registers no device, and the computed client hash is discarded.
        /// </summary>
        public AccessToken MultiLoginAuth20(ILoginCredentials credentials, Application application, string restrictedClientId = null)
        {
            ArgumentNullException.ThrowIfNull(credentials, nameof(credentials));

            string clientHash = credentials.PasswordHash;
            var user = MultiLoginInternal(credentials, ref clientHash, out _);
            user.ApiContext = credentials.ApiContext;

            var accessToken = _oAuth20ServerService.CreateToken(user, application, restrictedClientId);
            return accessToken;
        }

        /// <summary>
        /// Steps run in a fixed order: validate input, resolve the user, check the attempt limit,
        /// reject SSO users, check IP, try the local password, then fall back to LDAP, then handle
        /// impersonation. Each failed step throws; only reaching the end yields a user.
        /// </summary>
        private User MultiLoginInternal(ILoginCredentials credentials, ref string clientHash, out User actor)
        {
            ArgumentNullException.ThrowIfNull(credentials, nameof(credentials));

            ArgumentValidation.ThrowIfNull(credentials.Login, nameof(credentials.Login));
            // Either a password or a client hash is enough. The error names Password only when
            // both are null.
            if (credentials.Password == null && credentials.PasswordHash == null)
                ArgumentValidation.ThrowIfNull(credentials.Password, nameof(credentials.Password));
            ArgumentValidation.ThrowIfNull(credentials.DeviceId, nameof(credentials.DeviceId));

            // A missing application type is stored as "empty" on the credentials object, which
            // callers share.
            if (string.IsNullOrEmpty(credentials.ApplicationType))
                credentials.ApplicationType = "empty";

            // Lowercased before lookup, so the attempt counter keys for "User" and "user" are the
            // same.
            credentials.Login = credentials.Login.ToLowerInvariantLocal();

            var user = GetUser(credentials);

            // Runs before any password check, so a login over its limit is rejected even when the
            // password is correct.
            CheckAuthAttemptsCount(credentials, user);

            CustomerWithSettings customerWithSettings = null;
            // An unknown login can still succeed through LDAP, so the customer whose directory
            // will be asked is chosen here.
            if (user == null)
            {
                var customersWithSettings = _customerSettingsService.GetAll().ToList();
                // Without a customer code, the choice is ambiguous when more than one customer has
                // LDAP enabled. That case fails at once and counts as a failed attempt.
                if (string.IsNullOrEmpty(credentials.CustomerCode)
                    && customersWithSettings.Count(x=> x?.Settings?.Ldap != null && x.Settings.Ldap.Enabled) > 1)
                {
                    IncrementErrorAuthAttemptsCount(credentials);
                    _logger.LogWarning("Пользователь не найден, включено несколько LDAP ({LdapCount}), код организации не передан. Login:{Login}",
                        customersWithSettings.Count(x => x?.Settings?.Ldap != null && x.Settings.Ldap.Enabled),
                        credentials.Login);
                    throw new AuthenticationException(ErrorTypes.Auth_UserNotExist.ToString());
                }

                // With a customer code, the customer is matched by Company ignoring case, whether
                // or not its LDAP is enabled. That is decided later at the LDAP check.
                if (!string.IsNullOrEmpty(credentials.CustomerCode))
                {
                    customerWithSettings =
                        customersWithSettings.FirstOrDefault(x => string.Equals(x.Customer.Company, credentials.CustomerCode, StringComparison.InvariantCultureIgnoreCase));
                }
                else
                {
                    // With no code and exactly one LDAP-enabled customer, that customer is used.
                    // With none, customerWithSettings stays null and the login later ends as user
                    // not found.
                    if (customersWithSettings.Count(x=> x?.Settings?.Ldap != null && x.Settings.Ldap.Enabled) == 1) customerWithSettings = customersWithSettings.First(x=> x?.Settings?.Ldap != null && x.Settings.Ldap.Enabled);
                }
            }

            if (user?.Type == UserType.SSO)
            {
                IncrementErrorAuthAttemptsCount(credentials);
                _logger.LogWarning(
                    "Вход по паролю для SSO-пользователя запрещен. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}",
                    SsoAuthProviderType,
                    user.Id,
                    credentials.Login);
                throw new AuthenticationException(ErrorTypes.Auth_PasswordIncorrect.ToString());
            }

            Customer authenticationCustomer = null;
            CustomerSettingDataModel customerSettings = null;
            // SSO users have already thrown above, so in practice this preloads the customer
            // settings of LDAP users.
            if (user != null && IsExternalPasswordAuthenticationRequired(user))
            {
                authenticationCustomer = GetAuthenticationCustomer(user);
                customerSettings = _customerSettingsService.Get(authenticationCustomer.Id);
            }

            // IP rejection uses the same error as a wrong password and does not increment the
            // attempt counter.
            if (user != null && !_ipFilterService.CheckIp(user, credentials.Ip))
            {
                throw new AuthenticationException(ErrorTypes.Auth_PasswordIncorrect.ToString());
            }

            // AuthByPassword runs only for existing non-LDAP users. Unknown users, LDAP users and
            // local users whose password did not match all continue into the block below.
            var isLdapUser = user?.Type == UserType.LDAP;
            // Marks a local user whose password check failed. In the directory catch below, it
            // turns unexpected errors into a plain wrong-password error.
            var allowDefaultAuth = user != null && !isLdapUser;
            if (user == null || isLdapUser || !AuthByPassword(credentials, user, ref clientHash))
            {
                if (user != null)
                {
                    // Reuses the customer and settings preloaded above for LDAP users, and loads
                    // them for a local user whose password failed.
                    authenticationCustomer ??= GetAuthenticationCustomer(user);
                    customerSettings ??= _customerSettingsService.Get(authenticationCustomer.Id);
                }
                else if (customerWithSettings != null)
                {
                    authenticationCustomer = customerWithSettings.Customer;
                    customerSettings = customerWithSettings.Settings;
                }

                if (customerSettings?.Ldap?.Enabled == true)
                {
                    // An empty password is refused before the directory call, so a client hash
                    // alone can never pass LDAP.
                    if (string.IsNullOrEmpty(credentials.Password))
                    {
                        IncrementErrorAuthAttemptsCount(credentials);
                        _logger.LogWarning(
                            "LDAP-авторизация без переданного пароля отклонена. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}",
                            LdapAuthProviderType,
                            user?.Id,
                            credentials.Login);
                        throw new AuthenticationException(ErrorTypes.Auth_PasswordIncorrect.ToString());
                    }

                    try
                    {
                        // LoginLdap, when set, is the name sent to the directory instead of the
                        // login used for the lookup.
                        var requestLogin = credentials.LoginLdap ?? credentials.Login;
                        if (user != null)
                        {
                            user.ApiContext = credentials.ApiContext;
                        }

                        var ldapUser = _ldapProviderAuthService.Login(requestLogin, credentials.Password,
                            customerSettings.Ldap, authenticationCustomer, user);

                        if (ldapUser == null)
                            throw new AuthenticationException(ErrorTypes.Auth_PasswordIncorrect.ToString());
                        // The user is reloaded by the id the directory returned, which also covers
                        // users unknown before this call. The IP filter is then applied again to
                        // that user.
                        user = _userRepository.Get(ldapUser.Id);
                        if (user == null)
                            throw new AuthenticationException(ErrorTypes.Auth_UserNotExist.ToString());
                        if (!_ipFilterService.CheckIp(user, credentials.Ip))
                        {
                            throw new AuthenticationException(ErrorTypes.Auth_PasswordIncorrect.ToString());
                        }

                        _busManager.Publish(new UpdateEmailLdapPasswordMessage
                        {
                            UserId = user.Id,
                            Password = credentials.Password
                        });

                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation(
                                "Вход через LDAP выполнен. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}",
                                LdapAuthProviderType,
                                user.Id,
                                requestLogin);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every directory failure counts as a failed attempt. For example, a
                        // directory timeout for a local user with a wrong password becomes
                        // Auth_PasswordIncorrect. The same timeout for an unknown or LDAP user is
                        // rethrown unchanged.
                        IncrementErrorAuthAttemptsCount(credentials);
                        _logger.LogWarning(ex, "Ошибка авторизации через LDAP. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}; Reason:{Reason}",
                            LdapAuthProviderType,
                            user?.Id,
                            credentials.Login,
                            ex.GetType().Name);

                        if (!(ex is AuthenticationException) && allowDefaultAuth)
                        {
                            throw new AuthenticationException(ErrorTypes.Auth_PasswordIncorrect.ToString(), ex);
                        }
                        throw;
                    }
                }
                else
                {
                    // An LDAP user whose customer has LDAP disabled cannot authenticate at all.
                    if (isLdapUser)
                    {
                        IncrementErrorAuthAttemptsCount(credentials);
                        _logger.LogWarning(
                            "LDAP-пользователь не может быть авторизован без активной LDAP-проверки. AuthProvider:{AuthProvider}; UserId:{UserId}; Login:{Login}",
                            LdapAuthProviderType,
                            user.Id,
                            credentials.Login);
                        throw new AuthenticationException(ErrorTypes.Auth_PasswordIncorrect.ToString());
                    }

                    // A local user with a wrong password. An auth error action is recorded only
                    // when the caller supplied an action type.
                    if (user != null)
                    {
                        IncrementErrorAuthAttemptsCount(credentials);
                        if (credentials.UserActionType != null)
                        {
                            SaveAuthErrorAction(credentials, user);
                        }

                        throw new AuthenticationException(ErrorTypes.Auth_PasswordIncorrect.ToString());
                    }

                    IncrementErrorAuthAttemptsCount(credentials);
                    throw new AuthenticationException(ErrorTypes.Auth_UserNotExist.ToString());
                }
            }

            // actor keeps the authenticated user even after impersonation switches user to the
            // target.
            actor = user;
            if (!string.IsNullOrWhiteSpace(credentials.LoginAs))
            {
                var loginAsUser = _userRepository.Get(credentials.LoginAs);
                if (loginAsUser == null)
                {
                    IncrementErrorAuthAttemptsCount(credentials);
                    throw new AuthenticationException(ErrorTypes.Auth_UserNotExist.ToString());
                }

                // The admin check uses the actor's roles against the target's customer. Unlike the
                // target lookup above, this failure and the global-access failure below do not
                // count as failed attempts.
                if (!_customersService.IsAdmin(user.Roles, loginAsUser.CustomerId))
                {
                    throw new AuthenticationException(ErrorTypes.Auth_WrongCustomerId.ToString());
                }

                if (IsGlobalAdmin(loginAsUser) && !IsGlobalAdmin(user))
                {
                    throw new AuthenticationException(ErrorTypes.Auth_AsSuperAdmin.ToString());
                }
                user = loginAsUser;
            }

            return user;
        }

        /// <summary>
        /// Global means super admin or global access granted by the customer scope service.
        /// </summary>
        private bool IsGlobalAdmin(User user)
        {
            return user.IsSuperAdmin() || _customerScopeAccessService.HasGlobalAccess(user);
        }

        /// <summary>
        /// Exceptions are logged and swallowed so that a failure to record the action does not
        /// replace the authentication error the caller throws next.
        /// </summary>
        private void SaveAuthErrorAction(ILoginCredentials credentials, User user)
        {
            try
            {
                _userActionService.Save(new List<UserActionData>
                {
                    new()
                    {
                        Date = DateTime.UtcNow,
                        EntityType = EntityTypes.User,
                        EntityId = user.Id,
                        Type = (UserActionType)credentials.UserActionType.Value,
                        UserId = user.Id,
                        Description = "Ошибка авторизации",
                        Obj = new UserActionJsonBase
                        {
                            Context = credentials.ApiContext
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось сохранить действие «Ошибка авторизации». UserId:{UserId}", user.Id);
            }
        }

        /// <summary>
        /// Reads the counter without changing it; a login with no entry passes. Unknown logins are
        /// refused once more than 5 failures are recorded. For known users, the customer's
        /// PassEnterCount limit applies and blocks the account.
        /// </summary>
        private void CheckAuthAttemptsCount(ILoginCredentials credentials, User user)
        {
            var key = credentials.Login;
            var attemptIteration = _loginIterationCache[key];
            if (attemptIteration == null)
                return;
            if (user == null && attemptIteration.Count > 5)
                throw new ApiException(ApiStatusCode.TooManyRequests, 52008, "User try auth to many times: " + key);

            if (user != null)
            {
                var settings = _customerSettingsService.Get(user.CustomerId);
                // With PassEnterCount.Count of 3, the check is 2 < attempts. After 3 recorded
                // failures, the next attempt blocks the user and throws, whatever the password.
                if (settings.PassEnterCount?.Enabled == true && settings.PassEnterCount.Count - 1 < attemptIteration.Count)
                {
                    _userService.ChangeStatus(user.Id, UserStatus.Blocked);

                    throw new ApiException(ApiStatusCode.TooManyRequests, 52008, "User try auth to many times: " + key);
                }
            }
        }

        /// <summary>
        /// Creates the counter on the first failure, passing the lifetime value 60 only at
        /// creation. Later failures just increment the existing entry.
        /// </summary>
        private void IncrementErrorAuthAttemptsCount(ILoginCredentials credentials)
        {
            var key = credentials.Login;

            var attemptIteration = _loginIterationCache[key];
            if (attemptIteration == null)
            {
                attemptIteration = new MethodCallIteration(key);
                _loginIterationCache.SetValue(key, attemptIteration, 60);
            }

            attemptIteration.Increment();
        }

        private User GetUser(ILoginCredentials credentials)
        {
            // Lookup order is exact login, then email. A phone login is normalized and looked up
            // again only when no user was found, and that normalized login is what later counters
            // and directory calls see.
            var user = _userRepository.Get(credentials.Login);
            if (user == null)
                _userRepository.Get(credentials.Login.ToLowerInvariantLocal());
            if (user == null)
                user = _userRepository.GetByEmail(credentials.Login);
            if (user == null && credentials.Login.IsPhone())
            {
                credentials.Login = credentials.Login.NormalizePhone();
                user = _userRepository.Get(credentials.Login);
            }
            return user;
        }

        /// <summary>
        /// A null user needs no external provider.
        /// </summary>
        private static bool IsExternalPasswordAuthenticationRequired(User user)
        {
            if (user == null)
                return false;
            return user.Type == UserType.LDAP || user.Type == UserType.SSO;
        }

        /// <summary>
        /// A customer flagged IsParentSettings with a ParentId uses its parent for auth settings.
        /// If the final lookup yields null, NotFound is raised naming the user's own customer id.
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
                throw new ApiException(ApiStatusCode.NotFound,
                    $"Customer not found {user.CustomerId}, for user {user.Id}");

            return customer;
        }

        /// <summary>
        /// Returns false only when neither the user's hashes nor the device password match. An
        /// inactive user or undecodable encrypted password throws instead. As in Login, a legacy
        /// hash match rewrites the stored hash.
        /// </summary>
        private bool AuthByPassword(ILoginCredentials credentials, User user,
            ref string clientHash)
        {
            if (user.Status != UserStatus.Active)
            {
                throw new ApiException(ApiStatusCode.Forbidden, ErrorTypes.Auth_UserIsBlocked.ToString());
            }
            // Клиент может передать пароль в зашифрованном виде
            if (!string.IsNullOrEmpty(credentials.CryptedPassword))
            {
                // Convert.FromBase64String throws FormatException on malformed input. The
                // decrypted text replaces Password on the shared credentials and is hashed from
                // here on.
                byte[] bAuthenticationMessage = Convert.FromBase64String(credentials.CryptedPassword);

                credentials.Password = _oAuth20ServerService.DeCrypt(bAuthenticationMessage);
            }
            var hashPassword = _passwordService.GetHash(credentials.Password, user.Contact.ExternalId);
            var hashNewPassword = string.Empty;

            if (!string.IsNullOrEmpty(credentials.PasswordHash))
            {
                hashNewPassword = _passwordService.GetHashNew(credentials.PasswordHash, user.Contact.ExternalId);
            }
            else
            {
                // clientHash is written back to the caller only here, when no client hash was
                // sent.
                clientHash = _passwordService.GetClientPassword(credentials.Password);
            }

            // The device password is the last fallback, so the device is fetched before the
            // comparisons.
            var device = _deviceRepository.GetByUid(credentials.DeviceId, user.Id);

            if (!IsHashMatch(user.PasswordHash, hashPassword) && !IsHashMatch(user.PasswordHash, hashNewPassword))
            {
                var hashMd5 = credentials.Password.GetPasswordHash();
                var hashDefault = _passwordService.GetHashDefault(credentials.Password,
                    user.Contact.ExternalId);

                if (!string.IsNullOrEmpty(hashPassword)
                    && (IsHashMatch(user.PasswordHash, hashMd5) || IsHashMatch(user.PasswordHash, hashDefault)))
                {
                    _logger.LogWarning("Old hash User {UserId}; UpdatePassword", user.Id);
                    user.PasswordHash = hashPassword;
                    _userRepository.UpdatePassword(user.Id, hashPassword);
                }
                else
                {
                    if (!IsHashMatch(device?.PasswordHash, hashPassword))
                        return false;

                    credentials.ApiContext ??= new ApiContext();
                    credentials.ApiContext.TokenSource = AccessTokenSource.DevicePassword;
                }
            }

            return true;
        }

        /// <summary>
        /// Empty or null values never match. The comparison runs over the UTF-16 bytes of both
        /// strings with FixedTimeEquals, which returns false for unequal lengths and otherwise
        /// takes time independent of where the values differ.
        /// </summary>
        private static bool IsHashMatch(string storedHash, string candidateHash)
        {
            if (string.IsNullOrEmpty(storedHash) || string.IsNullOrEmpty(candidateHash))
                return false;

            return CryptographicOperations.FixedTimeEquals(
                MemoryMarshal.AsBytes(storedHash.AsSpan()),
                MemoryMarshal.AsBytes(candidateHash.AsSpan()));
        }

        /// <summary>
        /// Releases the attempt cache created in the constructor.
        /// </summary>
        public void Dispose()
        {
            _loginIterationCache?.Dispose();
        }
    }
}
