/*
 * Exposes the HTTP-facing authentication workflow: password and Kerberos login, code-based
 * registration, password recovery and reset, token refresh, logout and closing of active sessions.
 * Each public method reads the current request through the HTTP context accessor, hands the core
 * work to the registration manager, repositories and user services, then sets cookies and wraps
 * the result in an ApiResponse through the local Ok and BadRequest helpers. The login-style flows
 * follow one pattern: settle a device id from the body, the device cookie or a new GUID, call the
 * manager, fill permission codes from the stored user, set auth and device cookies for the
 * configured domain, and record a user action. Methods that act on another user check the caller's
 * customer scope and refuse to touch super admins or users with global access unless the caller is
 * that user. Email-based password reset is throttled through a shared iteration cache keyed by
 * device and by address.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.Services.Entities;
using Storage.Server.Contracts.V2;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Auth;
using Storage.Server.Controllers.Models.V2.Authentication;
using Storage.Server.Controllers.Models.V2.ChatEncryption;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.PermissionRoles.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Auth.Entities;
using Storage.Server.Services.Auth.Etd;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Impl.Auth;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Authentication;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// Сервис аутентификации
/// </summary>
public class LocalAuthenticationService : ILocalAuthenticationService
{
    /// <summary>
    /// Used only by CloseSessions, to look up connection targets and revoke them.
    /// </summary>
    private readonly IConnectionRepository _connectionRepository;
    /// <summary>
    /// Only stores the injected services and has no null checks, so a missing dependency shows up
    /// only when a method that uses it runs.
    /// </summary>
    public LocalAuthenticationService(IRegistrationManager registrationManager, IAuthTokenService authTokenService, ICache<string, MethodCallIteration> loginIterationCache, IUserRepository userRepository, IMessageSettingsService messageSettingsService, IChatUserManager userManager, IPasswordService passwordService, IAvatarManager avatarManager, IAuth20Service auth20Service, ILogger<LocalAuthenticationService> logger, ILocalAuthentificationService localAuthentificationService, IModuleAccessService moduleAccessService, IEmailNotifyService emailNotifyService, OAuth20ServerService oAuth20ServerService, ICustomerScopeAccessService customerScopeAccessService, IUserActionService userActionService, IUserPermissionService userPermissionService, ICustomerSettingsService customerSettingsService, IConnectionRepository connectionRepository, IHttpContextAccessor httpContextAccessor)
    {
        _connectionRepository = connectionRepository;
        _registrationManager = registrationManager;
        _authTokenService = authTokenService;
        _loginIterationCache = loginIterationCache;
        _userRepository = userRepository;
        _customerSettingsService = customerSettingsService;
        _messageSettingsService = messageSettingsService;
        _userManager = userManager;
        _passwordService = passwordService;
        _avatarManager = avatarManager;
        _auth20Service = auth20Service;
        _logger = logger;
        _localAuthentificationService = localAuthentificationService;
        _moduleAccessService = moduleAccessService;
        _emailNotifyService = emailNotifyService;
        _oAuth20ServerService = oAuth20ServerService;
        _customerScopeAccessService = customerScopeAccessService;
        _userActionService = userActionService;
        _userPermissionService = userPermissionService;
        _httpContextAccessor = httpContextAccessor;
    }
        #region Field

        private IRegistrationManager _registrationManager;
        private IAuthTokenService _authTokenService;
        /// <summary>
        /// Shared counter store for LoginResetPassword. Keys are either a device id or "email:"
        /// plus the trimmed, lower-cased address, so both throttles share one cache.
        /// </summary>
        private ICache<string, MethodCallIteration> _loginIterationCache;
        private IUserRepository _userRepository;
        private ICustomerSettingsService _customerSettingsService;
        private IMessageSettingsService _messageSettingsService;
        private IChatUserManager _userManager;
        private IPasswordService _passwordService;
        private IAvatarManager _avatarManager;
        private IAuth20Service _auth20Service;
        private ILogger _logger;
        private ILocalAuthentificationService _localAuthentificationService;
        private IModuleAccessService _moduleAccessService;
        private IEmailNotifyService _emailNotifyService;
        private IUserActionService _userActionService;
        private IUserPermissionService _userPermissionService;
        /// <summary>
        /// Concrete service used here only to decrypt the encrypted password in
        /// CheckCodeWithSetPasswordByUser.
        /// </summary>
        private OAuth20ServerService _oAuth20ServerService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        #endregion

        /// <summary>
        /// Re-read from the accessor on every access, so these properties only work while a request
        /// is in progress. Outside a request HttpContext is null and reading Request or Response
        /// throws.
        /// </summary>
        private HttpContext Http => _httpContextAccessor.HttpContext;

        private HttpRequest Request => Http.Request;

        private HttpResponse Response => Http.Response;

        /// <summary>
        /// Null when the principal is not a LocalClaimsPrincipal or its identity is not a
        /// UserIdentity, because the as-casts yield null instead of throwing.
        /// </summary>
        private UserIdentity CurrentIdentity => (Http.User as LocalClaimsPrincipal)?.CurrentIdentity as UserIdentity;

        /// <summary>
        /// The success and failure helpers wrap the payload in ApiResponse with a matching status
        /// code, so every result built through them has the same envelope.
        /// </summary>
        private static IActionResult Ok(object value)
        {
            return new OkObjectResult(new ApiResponse(value, ApiStatusCode.Ok));
        }

        private static IActionResult Ok()
        {
            return new OkObjectResult(new ApiResponse(null, ApiStatusCode.Ok));
        }

        private static IActionResult BadRequest(object error)
        {
            // Produces HTTP 400. The error object, which may be null, travels inside the
            // ApiResponse.
            return new BadRequestObjectResult(new ApiResponse(error, ApiStatusCode.BadRequest));
        }

        #region SessionManager

        /// <summary>
        /// Получить количество сессий
        /// </summary>
        /// <returns></returns>
        public IActionResult HowMany()
        {
            // Returns the ticket count reported by the local authentication service, wrapped in
            // the standard envelope.
            return Ok(_localAuthentificationService.GetTicketCount());
        }

        /// <summary>
        /// Авторизация кербером
        /// </summary>
        /// <param name="currentUser">Текущий пользователь</param>
        /// <returns></returns>
        public object LoginKerberos(User currentUser)
        {
            // A null user means the Negotiate handshake has not produced an identity yet.
            // Answering 401 with "WWW-Authenticate: Negotiate" asks the client to start or
            // continue that handshake.
            if(currentUser == null)
            {
                Response.Headers["WWW-Authenticate"] = "Negotiate";
                return new ObjectResult("Kerberos") { StatusCode = 401 };
            }
            //При успешной авторизации редиректим на Html страничку результатов работы с персоной
            return RedirectHelper.GetRedirectResult(_messageSettingsService.GetDefault(MessageKeys.SiteUrl, Request.Host.ToUriComponent(), null));
        }

        /// <summary>
        /// Авторизация
        /// </summary>
        /// <param name="loginCredentials"></param>
        /// <returns></returns>
        public IActionResult Login(LoginRequest loginCredentials)
        {
            // A null request or an empty login fails with ApiException 51020 before any request
            // state is read.
            if (string.IsNullOrEmpty(loginCredentials?.Login))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51020, "EmptyOrWhiteSpaceLogin");
            }
            try
            {
                // These fields are filled on the server and overwrite whatever the client sent, so
                // the IP, the action type and the API context always come from the current
                // request.
                loginCredentials.Ip = Request.GetIp();
                loginCredentials.UserActionType = (int?)UserActionType.UserLoginViaApi;
                loginCredentials.ApiContext = Request.GetApiContext();
                loginCredentials.ApiContext.TokenSource = AccessTokenSource.Standard;
                // The domain is read once and reused for both cookies below.
                var domain = GetDomain();
                // DeviceId берётся из DTO или из cookie устройства.
                if (string.IsNullOrEmpty(loginCredentials.DeviceId))
                {
                    // Device id priority: the value in the DTO, then the device cookie, then a
                    // fresh GUID. The second emptiness check also covers a cookie that exists but
                    // holds an empty value.
                    if (Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
                    {
                        loginCredentials.DeviceId = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
                    }
                    if (string.IsNullOrEmpty(loginCredentials.DeviceId))
                    {
                        loginCredentials.DeviceId = Guid.NewGuid().ToString();
                    }
                }
                // The manager returns the auth response together with an optional impersonation
                // context. The impersonation context decides which audit record is written further
                // down.
                var multiLoginResult = _registrationManager.MultiLoginWithContext(loginCredentials);
                var authResponse = multiLoginResult.Response;
                // Permission codes are filled from the stored user before the response is read and
                // returned.
                FillUserPermissions(authResponse);
                var user = authResponse.User;
                authResponse.ModulesAccess = _moduleAccessService
                    .GetUserAccess(user.Id).Select(x => x.ToString())
                    .ToList();
                // An avatar URL is only set when the user is flagged as having an avatar and the
                // avatar manager actually returns stored info for that id.
                if (user.HasAvatar && _avatarManager.GetAvatarsInfo(new[] { user.Id }, AvatarType.User).FirstOrDefault() != null)
                {
                    user.Avatar = UrlsHelper.GetAvatarUrl(user.Id, _messageSettingsService.GetDefault(MessageKeys.SiteUrl, Request.Host.ToUriComponent(), null), string.Empty);
                }
                // Both cookies get a leading dot, so the browser also sends them to subdomains.
                // For example, a configured domain of "example.com" becomes ".example.com".
                Response.AddAuthCookie(authResponse.Tokens, $".{domain}");
                Response.AddDeviceCookie(Request, $".{domain}", loginCredentials.DeviceId, true);
                // On impersonation the record is written against the target user, with the actor
                // as UserId. Otherwise an ordinary API-login record is saved for the user who
                // logged in.
                if (multiLoginResult.Impersonation != null)
                {
                    SaveImpersonationAction(multiLoginResult.Impersonation, authResponse.Tokens.Id, loginCredentials.ApiContext);
                }
                else
                {
                    _userActionService.Save(new List<UserActionData>
                    {
                        new UserActionData
                        {
                            Date = DateTime.UtcNow,
                            EntityType = Contracts.EntityTypes.User,
                            Type = UserActionType.UserLoginViaApi,
                            UserId = user.Id,
                            EntityId = user.Id,
                            Description = "Успешная авторизация через Api",
                            CustomerId = user.Customer.Id,
                            Obj = new Storage.Server.Services.UserActions.Entities.UserActionJsonBase
                            {
                                Context = loginCredentials.ApiContext
                            },
                        }
                    });
                }
                return Ok(authResponse);
            }
            catch (AuthenticationException)
            {
                // Failed authentication becomes a bare 401 status code without an ApiResponse
                // envelope.
                return new StatusCodeResult((int)ApiStatusCode.Unauthorized);
            }
            catch (Novell.Directory.Ldap.LdapException exc)
            {
                // Only LDAP invalid-credential errors become an Unauthorized ApiException. Any
                // other LDAP error is rethrown with "throw;", which keeps the original stack
                // trace.
                if (exc.ResultCode == Novell.Directory.Ldap.LdapException.InvalidCredentials)
                {
                    throw new ApiException(ApiStatusCode.Unauthorized, $"Ldap exception", exc);
                }
                throw;
            }
        }

        /// <summary>
        /// Records the impersonation as an ImpersonationLogin action. The entity is the target
        /// user, the acting user is the actor and the customer is the target's, and the session id
        /// links the record to the issued token's Id. A null context throws ArgumentNullException
        /// before anything is saved.
        /// </summary>
        private void SaveImpersonationAction(Storage.Server.Contracts.Services.Entities.ImpersonationAuthContext impersonation, long sessionId, ApiContext context)
        {
            ArgumentNullException.ThrowIfNull(impersonation, nameof(impersonation));
            _userActionService.Save(new List<UserActionData>
            {
                new UserActionData
                {
                    Date = DateTime.UtcNow,
                    EntityType = Contracts.EntityTypes.User,
                    EntityId = impersonation.TargetUserId,
                    Type = UserActionType.ImpersonationLogin,
                    UserId = impersonation.ActorUserId,
                    UserName = GetAuditUserName(impersonation.ActorName, impersonation.ActorLogin, impersonation.ActorUserId),
                    CustomerId = impersonation.TargetCustomerId,
                    Obj = new ImpersonationUserActionJson
                    {
                        ActorUserId = impersonation.ActorUserId,
                        ActorName = impersonation.ActorName,
                        ActorLogin = impersonation.ActorLogin,
                        TargetUserId = impersonation.TargetUserId,
                        TargetName = impersonation.TargetName,
                        TargetLogin = impersonation.TargetLogin,
                        SessionId = sessionId,
                        CustomerId = impersonation.TargetCustomerId,
                        Context = context,
                    },
                }
            });
        }

        /// <summary>
        /// Picks the first non-blank value among name, login and id. For example, (" ", "", 42)
        /// returns "42", and the invariant culture keeps the digits free of culture-specific
        /// formatting.
        /// </summary>
        private static string GetAuditUserName(string name, string login, long userId)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
            if (!string.IsNullOrWhiteSpace(login))
            {
                return login;
            }
            return userId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Домен, взятый из настроек
        /// </summary>
        /// <returns></returns>
        private string GetDomain()
        {
            // The raw Host header, including any port, is the lookup key for a per-host domain
            // setting. The global default and then the built-in default domain are the fallbacks.
            var uriString = (string)Request.Headers.Host;
            return _messageSettingsService.GetByHost(TokenResponseExtension.KeyDomain, uriString)
                   ?? _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
        }

        public IActionResult EmailActivation(UsersRequest request)
        {
            return Ok();
        }

        #endregion

        #region Registration 

        /// <summary>
        /// Отправляет код проверки на почту
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IActionResult SendCode(SendCodeRequest request)
        {
            // Copies only the email, phone, device and password fields into the manager's entity.
            // A null request yields 400 with a null error.
            if (request == null)
            {
                return BadRequest(null);
            }
            return Ok(_registrationManager.SendCode(new SendCodeEntity
            {
                Email = request.Email,
                Phone = request.Phone,
                DeviceId = request.DeviceId,
                UserPassword = request.UserPassword,
            }));
        }

        /// <summary>
        /// Проверяет код на доступ к регистрации
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IActionResult CheckCode(CheckCodeRequest request)
        {
            if (request == null)
            {
                return BadRequest(null);
            }
            // The server URL is set on the server from the ApiUrl setting, falling back to the
            // request host, and overwrites any value the client sent.
            request.UrlServerName = GetServerUrl();
            var response = _registrationManager.CheckCode(request);
            FillUserPermissions(response);
            return Ok(response);
        }

        public IActionResult AddUser(CheckCodeRequest request, User currentUser)
        {
            if (request == null)
            {
                return BadRequest(null);
            }
            request.UrlServerName = GetServerUrl();
            // The customer id is overwritten with the caller's customer before the manager sees
            // the request.
            request.CustomerId = currentUser.CustomerId;
            return Ok(_registrationManager.AddUser(request, currentUser));
        }

        /// <summary>
        /// Регистрация нового пользователя
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IActionResult Register(CheckCodeRequest request)
        {
            if (request == null)
            {
                return BadRequest(null);
            }
            // Registration is refused with 400 unless the CanRegister setting holds a non-empty
            // value.
            if (string.IsNullOrEmpty(_messageSettingsService.GetByKey(MessageKeys.CanRegister)))
            {
                return BadRequest($"Please set up parameter in MessageSettings {MessageKeys.CanRegister}");
            }
            request.UrlServerName = GetServerUrl();
            var user = _registrationManager.RegisterUser(request);
            FillUserPermissions(user);
            // Авторизуем юзера
            var loginCredentials = new LoginRequest
            {
                Login = request.Login,
                Password = request.Password ?? request.UserPassword,
                DeviceId = Guid.NewGuid().ToString()
            };
            // The tokens from this login travel only in cookies. The response body carries the
            // registered user, and the null-conditional passes null tokens to AddAuthCookie if the
            // login returns nothing.
            var authResponse = _registrationManager.Login(loginCredentials);
            var domain = GetDomain();
            Response.AddAuthCookie(authResponse?.Tokens, domain);
            Response.AddDeviceCookie(Request, domain, loginCredentials.DeviceId, true);
            return Ok(user);
        }

        public IActionResult CheckCodeWithSetUserPassword(CheckCodeWithSetUserPasswordRequest request)
        {
            // There is no null guard here; the request goes straight to the manager, and
            // permissions are then filled on the returned user.
            var response = _registrationManager.CheckCodeWithSetUserPassword(request);
            FillUserPermissions(response);
            return Ok(response);
        }

        /// <summary>
        /// Добавляет емеил пользователю (для активации учетки)
        /// </summary>
        /// <param name="request"></param>
        /// <param name="currentUser"></param>
        public IActionResult AddEmail(AddEmailRequest request, User currentUser)
        {
            // The caller is reloaded before the email check. Its stored email and type feed the
            // change request, and CheckConfirmRequests is set to false for this activation path.
            var userContext = currentUser.GetActualCurrentUser(_userRepository);
            if (string.IsNullOrEmpty(request?.Email))
            {
                return BadRequest("Email is empty");
            }

            _userManager.ChangeEmail(new ChangeEmailEntity
            {
                NewEmail = request.Email,
                UserId = userContext.Id,
                UrlServerName = GetServerUrl(),
                OldEmail = userContext.Email,
                Type = (int)userContext.Type,
                CheckConfirmRequests = false
            });
            return Ok();
        }

        private string GetServerUrl()
        {
            // Shared by the registration and recovery methods. It returns the ApiUrl setting, or
            // the request host when that setting is absent.
            return _messageSettingsService.GetDefault(MessageKeys.ApiUrl, Request.Host.ToUriComponent(), null);
        }
        #endregion
        #region Password recovery

        /// <summary>
        /// Запрос на восстановление пароля
        /// </summary>
        /// <param name="request"></param>
        public IActionResult Forgot(ForgotPwdRequest request)
        {
            // A null request or an empty login yields 400.
            if (string.IsNullOrEmpty(request?.Login))
            {
                return BadRequest("Login is empty");
            }
            // The login string is tried as a login, then as a normalized phone number, then as an
            // email, and the first match wins.
            var user = _userRepository.Get(request.Login) ?? _userRepository.GetByPhone(request.Login.NormalizePhone()) ?? _userRepository.GetByEmail(request.Login);
            if (user == null)
            {
                return BadRequest("User not found");
            }
            // A reset is only sent when the user has an email or a contact phone number; with
            // neither, 400 is returned.
            if (string.IsNullOrEmpty(user.Email))
            {
                if (string.IsNullOrEmpty(user.Contact?.PhoneNumber))
                {
                    return BadRequest("Can not send message because email or phone is not set");
                }
            }

            _userManager.ResetPassword(user, GetServerUrl());
            return Ok();
        }

        /// <summary>
        /// Запрос на восстановление пароля пачки пользователей.
        /// </summary>
        /// <param name="request">Список идентификаторов, по которым отправляется письмо восстановления пароля.</param>
        /// <param name="currentUser">Текущий пользователь.</param>
        public IActionResult BulkForgot(BulkForgotPwdRequest request, User currentUser)
        {
            // Requires a request with at least one id.
            if (request == null || !request.Ids.FastAny())
            {
                return BadRequest(null);
            }
            // Every id in the request produces exactly one result, in request order, so duplicate
            // ids are processed and reported twice.
            var response = new BulkForgotPwdResponse
            {
                Results = new List<ForgotPwdResult>(request.Ids.Count)
            };
            // The caller is reloaded from the repository for the scope check, falling back to the
            // passed-in object when the stored user is not found.
            var actualCurrentUser = _userRepository.Get(currentUser.Id) ?? currentUser;
            foreach (var id in request.Ids)
            {
                try
                {
                    var user = _userRepository.Get(id);
                    // Because && binds tighter than ||, the last clause means that both email and
                    // phone are empty. A missing user, an out-of-scope customer or no contact
                    // details gives a result whose IsSuccess keeps its default value.
                    if (user == null
                        || !_customerScopeAccessService.HasAccess(actualCurrentUser, user.CustomerId)
                        || string.IsNullOrEmpty(user.Email) && string.IsNullOrEmpty(user.Contact?.PhoneNumber))
                    {
                        response.Results.Add(new ForgotPwdResult { Id = id });
                        continue;
                    }

                    _userManager.ResetPassword(user, GetServerUrl());
                    response.Results.Add(new ForgotPwdResult { Id = id, IsSuccess = true });
                }
                catch (Exception)
                {
                    response.Results.Add(new ForgotPwdResult { Id = id });
                }
            }
            return Ok(response);
        }

        #endregion
        #region Logout

        /// <summary>
        /// Refresh токена
        /// </summary>
        /// <param name="request">Запрос</param>
        public IActionResult Refresh(RefreshTokenData request)
        {
            // A null request throws. A blank device id in the body is replaced by the device
            // cookie when one exists; otherwise it is passed on as it is.
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            // Тело может не нести deviceId — берём из существующей cookie устройства.
            if (string.IsNullOrWhiteSpace(request.DeviceId) && Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
            {
                request.DeviceId = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
            }
            var authResponse = _registrationManager.GetRefreshToken(request);
            FillUserPermissions(authResponse);
            return Ok(authResponse);
        }

        /// <summary>
        /// Logout from API
        /// </summary>
        public IActionResult Logout(User currentUser)
        {
            // Without an access token nothing is logged or cleared, and an empty OK is returned.
            if (string.IsNullOrWhiteSpace(CurrentIdentity.AccessToken.Token))
            {
                return Ok();
            }

            var domain = GetDomain();
            // The leading dot matches the domain that Login used when it set the cookies.
            domain = "." + domain;
            var user = currentUser;
            // The logout is recorded before any state is cleared, using the API context carried by
            // the current user.
            _userActionService.Save(new List<UserActionData>
            {
                new UserActionData
                {
                    Date = DateTime.UtcNow,
                    Description = "Выход из системы",
                    EntityType = Contracts.EntityTypes.User,
                    Type = UserActionType.UserLogoutViaApi,
                    UserId = user.Id,
                    EntityId = user.Id,
                    CustomerId = user.CustomerId,
                    Obj = new Storage.Server.Services.UserActions.Entities.UserActionJsonBase
                    {
                        Context = user.ApiContext
                    },
                }
            });
            // Order of teardown: remove cookies, end the UI cookie session and the access-token
            // session in the local service, revoke the token in the token service, then clear the
            // local cache.
            _localAuthentificationService.DeleteAllCookie(Request, Response);
            Response.LogoutCookie(domain);
            string uiUser = Request.Cookies[TokenResponseExtension.UiNameAuthCookie];
            _localAuthentificationService.Logout(uiUser);
            _localAuthentificationService.Logout(CurrentIdentity.AccessToken.Token);
            _authTokenService.Logout(CurrentIdentity.AccessToken.Token);
            _localAuthentificationService.ClearCache();

            // For tokens of type "saml2" the body carries the identity provider's logout URL. For
            // every other type it carries an empty string.
            if (!string.IsNullOrEmpty(CurrentIdentity.AccessToken.Type) && CurrentIdentity.AccessToken.Type == "saml2")
            {
                return Ok(new ValueResponse<string>(_auth20Service.GetLogoutUrl()));
            }
            return Ok(new ValueResponse<string>(""));
        }

        /// <summary>
        /// Закрытие активных сессий по идентификаторам записей аутентификации.
        /// </summary>
        public IActionResult CloseSessions(CloseSessionsRequest request, User currentUser)
        {
            // A null request, or one with no Ids, no ConnectionIds and no UserId, fails with
            // ApiException 51012.
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");
            }

            if (!request.Ids.FastAny() && !request.ConnectionIds.FastAny() && request.UserId == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");
            }
            var actualUser = currentUser.GetActualCurrentUser(_userRepository);

            // Группируем цели по UserId для последующих per-user вызовов.
            var targets = new List<AccessToken>();
            // UserId mode revokes all of that user's connections. ConnectionIds are rejected in
            // this mode, and any Ids sent are not used.
            if (request.UserId != null)
            {
                if (request.ConnectionIds.FastAny())
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "Передайте либо UserId, либо ConnectionIds");
                }
                EnsureCanClose(request.UserId.Value);
                _connectionRepository.RevokeConnections(request.UserId.Value, Array.Empty<long>(), CurrentIdentity.AccessToken, true);
            }
            else
            {
                // Ids must be positive, ConnectionIds must not be Guid.Empty, and together there
                // may be at most 500. For example, 300 Ids plus 201 ConnectionIds is 501 and is
                // rejected.
                if (request.Ids?.Any(id => id <= 0) == true
                    || request.ConnectionIds?.Contains(Guid.Empty) == true
                    || (request.Ids?.Count ?? 0) + (request.ConnectionIds?.Count ?? 0) > 500)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51012, "Допустимо от 1 до 500 непустых Ids/ConnectionIds");
                }

                if (request.Ids.FastAny())
                {
                    // Duplicates are removed before lookup, so each id is queried once.
                    targets.AddRange(_connectionRepository.GetConnectionTargets(request.Ids.Distinct().ToArray()));
                }
                if (request.ConnectionIds.FastAny())
                {
                    targets.AddRange(_connectionRepository.GetConnectionTargetsByKeys(request.ConnectionIds.Distinct().ToArray()));
                }

                // Rights are checked for every distinct owner, and targets are checked for
                // closability, before anything is revoked. A single forbidden owner or unclosable
                // connection therefore aborts the whole request with nothing revoked.
                foreach (var userId in targets.Select(t => t.UserId).Distinct())
                {
                    EnsureCanClose(userId);
                }

                if (targets.Any(t => !t.CanCloseConnection))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51006, "Подключение не поддерживает завершение через Sessions");
                }

                // Targets are grouped by owner, for example (u1,c5), (u1,c7), (u2,c9) becomes {u1:
                // [5, 7], u2: [9]}, and the distinct raw ConnectionIds are passed alongside.
                _connectionRepository.RevokeConnections(
                    targets.GroupBy(t => t.UserId).ToDictionary(g => g.Key, g => g.Select(t => t.Id).ToArray()),
                    CurrentIdentity.AccessToken,
                    request.ConnectionIds?.Distinct().ToArray() ?? Array.Empty<Guid>());
            }


            // Closing one's own sessions is always allowed. For anyone else the target user must
            // exist and its customer must be within the caller's scope, otherwise NotAvailable
            // 51006 is thrown.
            void EnsureCanClose(long userId)
            {
                if (userId == actualUser.Id)
                {
                    return;
                }
                var targetUser = _userRepository.Get(userId);
                if (targetUser == null || !_customerScopeAccessService.HasAccess(actualUser, targetUser.CustomerId))
                {
                    throw new ApiException(ApiStatusCode.NotAvailable, 51006, "NoRights");
                }
            }
            // Runs after a successful revoke in either mode.
            _localAuthentificationService.ClearCache();
            return Ok();
        }

        /// <summary>
        /// Change password
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="currentUser">Current user</param>
        public IActionResult ChangePassword(ChangePasswordRequest request, User currentUser)
        {
            // A null request throws. The checks run in this order: target exists, target in scope,
            // target is not protected, confirmation matches, password passes the customer policy.
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var userForChange = _userRepository.Get(request.UserId);
            if (userForChange == null)
            {
                return BadRequest("User bot found");
            }
            var actualCurrentUser = currentUser.GetActualCurrentUser(_userRepository);
            if (userForChange.Id != actualCurrentUser.Id && !_customerScopeAccessService.HasAccess(actualCurrentUser, userForChange.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NotAvailable, 51006, "NoRights");
            }
            // Смена пароля техниками запрещена
            if ((userForChange.IsSuperAdmin() || _customerScopeAccessService.HasGlobalAccess(userForChange)) && userForChange.Id != actualCurrentUser.Id)
            {
                throw new ApiException(ApiStatusCode.NotAvailable, 51006, "NoRights");
            }
            if (request.NewPassword != request.ConfirmPassword)
            {
                return BadRequest("Password and ConfirmPassword is not equals");
            }
            // The customer's password policy is checked through PasswordHelper. The hash is then
            // built with the contact's ExternalId and stored for request.UserId.
            PasswordHelper.EnsurePasswordForCustomer(
                request.NewPassword,
                userForChange.CustomerId,
                _customerSettingsService,
                _messageSettingsService);
            var newPassword = _passwordService.GetHash(request.NewPassword, userForChange.Contact.ExternalId);
            _userRepository.UpdatePassword(request.UserId, newPassword);
            return Ok();
        }

        #endregion

        #region Verifications

        /// <summary>
        /// Проверяет существует ли пользователь с таким email или логином
        /// </summary>
        /// <param name="field"></param>
        /// <param name="existField"></param>
        public IActionResult UserDataExists(string field, ExistField existField, long? userId)
        {
            // LoginAndEmail mode compares against a given user, so it needs userId.
            if (existField == ExistField.LoginAndEmail && userId == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "Don't set userId");
            }
            var answer = new ExistsUserResponce();
            // LoginAndEmail is true when the email or the login belongs to a user other than
            // userId. With userId 7, an email owned by 7 and an unknown login both give false,
            // while a login owned by 9 gives true. The Phone mode normalizes the number before
            // lookup.
            answer.ExistsUser = existField switch
            {
                ExistField.Email => _userRepository.GetByEmail(field) != null,
                ExistField.Login => _userRepository.Get(field) != null,
                ExistField.Phone => _userRepository.GetByPhone(field.NormalizePhone()) != null,
                ExistField.LoginAndEmail => (_userRepository.GetByEmail(field)?.Id ?? userId) != userId ||
                                                   (_userRepository.Get(field)?.Id ?? userId) != userId,
                _ => throw new ArgumentOutOfRangeException(nameof(existField), existField, null)
            };
            return Ok(answer);
        }

        public IActionResult EmailExists(string email)
        {
            //Проверки  на наличие в системе юзера с указанной почтой не производится.
            return Ok(new ExistsUserResponce { ExistsUser = false });
        }
        #endregion

        #region PasswordReset

        /// <summary>
        /// Сбрасывает пароль для выбранного пользователя 
        /// </summary>
        /// <param name="request">Запрос на смену пароля</param>
        /// <param name="currentUser">Текущий пользователь</param>
        public IActionResult ResetPassword(ResetPasswordRequest request, User currentUser)
        {
            // A null request throws. The request needs a non-zero UserId or an email.
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            if (request.UserId.GetValueOrDefault() == 0 && string.IsNullOrEmpty(request.Email))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");
            }
            // Сбрасываем пароль указанного пользователя
            var user = request.UserId != null ? _userRepository.Get(request.UserId.Value) : _userRepository.GetByEmail(request.Email);
            if (user == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51017, "UserIsNotExists");
            }
            var actualCurrentUser = currentUser.GetActualCurrentUser(_userRepository);
            if (actualCurrentUser.Id != user.Id && !_customerScopeAccessService.HasAccess(actualCurrentUser, user.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NotAvailable, 51006, "NoRights");
            }
            // Сброс пароля техников запрещен
            if ((user.IsSuperAdmin() || _customerScopeAccessService.HasGlobalAccess(user)) && user.Id != actualCurrentUser.Id)
            {
                throw new ApiException(ApiStatusCode.NotAvailable, 51006, "NoRights");
            }
            // The URL produced by the email notify service, with an empty additional email, is
            // returned to the caller.
            var url = _emailNotifyService.ResetPasswordByUser(user, string.Empty);
            return Ok(new ResetPasswordByUserResponce { Url = url });
        }

        /// <summary>
        /// Сбрасывает пароль для указанного пользователя
        /// </summary>
        /// <param name="request">Запрос на сброс пароля</param>
        public IActionResult LoginResetPassword(ResetPasswordRequest request)
        {
            // A null request or an empty email yields 400.
            if (string.IsNullOrEmpty(request?.Email))
            {
                return BadRequest("Don't set email");
            }

            // The device id comes from the cookie when present. Otherwise a new GUID is generated
            // and set as the device cookie, so later calls from this client hit the same throttle
            // key.
            var deviceId = Guid.NewGuid().ToString();
            if (Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
            {
                deviceId = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
            }
            else
            {
                var domain = GetDomain();
                Response.AddDeviceCookie(Request, $".{domain}", deviceId, true);
            }
            // Если с одного устройства или на один адрес запрошено больше 5 писем, до истечения времени кэша возвращается ошибка.
            CheckIter(deviceId);
            CheckIter("email:" + request.Email.Trim().ToLowerInvariant());
            var user = _userRepository.GetByEmail(request.Email);
            // An unknown email returns the same empty OK as a successful request and is only
            // logged.
            if (user == null)
            {
                if (_logger.IsEnabled(LogLevel.Error))
                {
                    _logger.LogError("User not found: {RequestEmail}", request.Email);
                }
                return Ok();
            }
            _emailNotifyService.ResetPasswordByUser(user, request.AdditionalEmail);

            return Ok();
        }
        private void CheckIter(string key)
        {
            // The entry is created on first use with 60 as its cache lifetime argument, and it is
            // not reset by later calls. The count is incremented before the check, so calls 1 to 5
            // pass and the sixth within the lifetime throws ManyActionCountError.
            var iter = _loginIterationCache[key];
            if (iter == null)
            {
                iter = new MethodCallIteration(key);
                _loginIterationCache.SetValue(key, iter, 60);
            }

            iter.Increment();
            if (iter.Count > 5)
            {
                throw new ApiException(ApiStatusCode.ManyActionCountError, "User try reset password to many times");
            }
        }
        #endregion

        /// <summary>
        /// A null response or a response without a user is left untouched.
        /// </summary>
        private void FillUserPermissions(AuthResponse authResponse)
        {
            if (authResponse?.User == null)
            {
                return;
            }

            FillUserPermissions(authResponse.User);
        }

        private void FillUserPermissions(Contracts.Chat.V2.Users.ChatUserShort user)
        {
            if (user == null)
            {
                return;
            }

            // Permission codes are computed from the stored user rather than from the DTO.
            var persistedUser = _userRepository.Get(user.Id);
            user.Permissions = _userPermissionService.GetPermissionCodes(persistedUser);
        }

        public IActionResult CheckCodeWithSetPasswordByUser(CheckCodeWithSetUserPasswordRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // When an encrypted password is present, it is base64-decoded, decrypted and replaces
            // UserPassword. Invalid base64 makes Convert.FromBase64String throw FormatException.
            if (!string.IsNullOrEmpty(request.CryptedPassword))
            {
                request.UserPassword = _oAuth20ServerService.DeCrypt(Convert.FromBase64String(request.CryptedPassword));
            }

            return Ok(new ChangePasswordByUserResponse
            {
                Status = _registrationManager.CheckCodeWithSetPasswordByUser(request)
            });
        }

        public IActionResult CheckSetPasswordCode(string code)
        {
            // The code is passed straight to the manager without validation.
            return Ok(_registrationManager.CheckCodeSetPassword(code));
        }
    }
