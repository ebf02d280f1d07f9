/*
 * Makes password logins for replica accounts, meaning accounts whose user record carries a home
 * server id, get checked by that home server instead of locally, while keeping the standard local
 * authentication service for everything else. Login looks the user up by login name and either
 * hands the call to the wrapped service or runs ForwardLogin. ForwardLogin resolves the home
 * server and this server's own record, sends the credentials with a client secret from
 * ResolveClientSecret, and stores the returned token pair. It then builds a local session, cookies
 * and auth response as the normal login path would, with GetDomain choosing the cookie domain.
 * Every other interface member forwards unchanged to the wrapped service, and the async repository
 * and SSO calls are awaited synchronously because the interface methods are synchronous.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Auth;
using Storage.Server.Controllers.Models.V2.Authentication;
using Storage.Server.Controllers.Models.V2.ChatEncryption;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl;
using Storage.Server.Services.PermissionRoles;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// Прокси {@link ILocalAuthenticationService} для федеративных (реплицированных) пользователей.
/// <para>
/// Если учётная запись существует на этом сервере как реплика (<c>users.home_server_id != null</c>),
/// учётные данные проксируются на домашний сервер пользователя ROPC-потоком
/// (<see cref="IFederationSsoService.PasswordGrantAsync"/>): домашний сервер проверяет
/// пароль и выпускает <c>access_token</c> + <c>refresh_token</c>.
/// Полученные токены сохраняются в <c>federation_user_tokens</c>,
/// от имени пользователя выпускается локальная сессия
/// с установкой cookie на домене из настроек.
/// </para>
/// <para>
/// Локальные учётные записи (<c>home_server_id == null</c>) и все остальные операции
/// обрабатываются штатной реализацией без изменений.
/// </para>
/// </summary>
public sealed class LocalAuthenticationServiceProxy : ILocalAuthenticationServiceProxy, ILocalAuthenticationService
{
    /// <summary>
    /// The wrapped implementation: it receives every call except logins of users with a home server
    /// id, including requests with no login name or an unknown login.
    /// </summary>
    private readonly ILocalAuthenticationService _inner;
    private readonly IUserRepository _userRepository;
    private readonly IFederationServerRepository _serverRepository;
    private readonly IFederationSsoService _ssoService;
    /// <summary>
    /// Holds the home server's access and refresh tokens per user and server, written by
    /// ForwardLogin through an upsert after each successful forwarded login.
    /// </summary>
    private readonly IFederationUserTokenRepository _tokenRepository;
    private readonly IAuthTokenService _authTokenService;
    private readonly IDeviceManager _deviceManager;
    private readonly IConfirmRequestsRepository _confirmRequestsRepository;
    private readonly IModuleAccessService _moduleAccessService;
    private readonly IUserPermissionService _userPermissionService;
    private readonly IMessageSettingsService _messageSettingsService;
    /// <summary>
    /// Read only for the client secret fallback under the key Federation:OAuthClientSecret.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Gives ForwardLogin the current request and response, since Login receives only the
    /// credentials object; the code expects an active HTTP request when forwarding.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<LocalAuthenticationServiceProxy> _logger;

    /// <inheritdoc />
    public LocalAuthenticationServiceProxy(
        ILocalAuthenticationService inner,
        IUserRepository userRepository,
        IFederationServerRepository serverRepository,
        IFederationSsoService ssoService,
        IFederationUserTokenRepository tokenRepository,
        IAuthTokenService authTokenService,
        IDeviceManager deviceManager,
        IConfirmRequestsRepository confirmRequestsRepository,
        IModuleAccessService moduleAccessService,
        IUserPermissionService userPermissionService,
        IMessageSettingsService messageSettingsService,
        IConfiguration configuration,
        IHttpContextAccessor httpContextAccessor,
        ILogger<LocalAuthenticationServiceProxy> logger)
    {
        _inner = inner;
        _userRepository = userRepository;
        _serverRepository = serverRepository;
        _ssoService = ssoService;
        _tokenRepository = tokenRepository;
        _authTokenService = authTokenService;
        _deviceManager = deviceManager;
        _confirmRequestsRepository = confirmRequestsRepository;
        _moduleAccessService = moduleAccessService;
        _userPermissionService = userPermissionService;
        _messageSettingsService = messageSettingsService;
        _configuration = configuration;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <inheritdoc />
    public IActionResult Login(LoginRequest loginCredentials)
    {
        // The null-conditional makes a null request take this branch too instead of throwing,
        // leaving its handling to the wrapped service.
        if (string.IsNullOrEmpty(loginCredentials?.Login))
        {
            // Запрос без логина — обрабатывается штатно
            return _inner.Login(loginCredentials);
        }

        // The login name is the only lookup key here; the password is never checked locally for
        // forwarded users.
        var user = _userRepository.Get(loginCredentials.Login);
        // An unknown login is treated like a local one, so the wrapped service produces its usual
        // response; only a non-null HomeServerId leads to forwarding.
        if (user == null || !user.HomeServerId.HasValue)
        {
            // Локальная учётная запись — штатный флоу
            return _inner.Login(loginCredentials);
        }

        // Федеративный пользователь: проксируем домашнему серверу
        return ForwardLogin(user, loginCredentials);
    }

    /// <summary>
    /// Проксирование ROPC-логина федеративного пользователя на домашний сервер.
    /// Полученные токены сохраняются в <c>federation_user_tokens</c>,
    /// от имени пользователя выпускается локальная сессия с cookie на домене из настроек.
    /// </summary>
    private IActionResult ForwardLogin(Contracts.Models.User user, LoginRequest loginCredentials)
    {
        // HomeServerId.Value cannot throw here because Login calls this method only when it has a
        // value; the lookup is awaited synchronously because this method is synchronous.
        var homeServer = _serverRepository.GetByIdAsync(user.HomeServerId.Value, CancellationToken.None).GetAwaiter().GetResult();
        // A missing server record or one without an endpoint ends the login with a bare 401 and a
        // warning log, with no fallback to local password checking.
        if (homeServer == null || string.IsNullOrEmpty(homeServer.Endpoint))
        {
            _logger.LogWarning("Federation: домашний сервер реплики {UserId} недоступен", user.Id);
            return new StatusCodeResult(StatusCodes.Status401Unauthorized);
        }

        // Resolved before the grant call; if neither the database nor configuration yields a
        // secret, null is passed on to the home server.
        var clientSecret = ResolveClientSecret();

        // uid текущего сервера передаётся домашнему серверу
        var localServer = _serverRepository.GetSelfAsync(CancellationToken.None).GetAwaiter().GetResult();

        // Проксирование ROPC на домашний сервер
        var result = _ssoService
            .PasswordGrantAsync(
                homeServer,
                loginCredentials.Login,
                loginCredentials.Password,
                localServer?.Uid.ToString(),
                clientSecret)
            .GetAwaiter()
            .GetResult();
        // A null result or empty access token becomes a bare 401 with no log entry and nothing
        // stored. Past this check the tokens are saved with an expiry of now plus
        // ExpiresInSeconds, or 300 seconds when the home server reports zero or less: 3600 gives
        // one hour, 0 or -1 gives five minutes.
        if (result == null || string.IsNullOrEmpty(result.AccessToken))
        {
            return new StatusCodeResult(StatusCodes.Status401Unauthorized);
        }

        // Сохранение federation-токенов
        _tokenRepository.UpsertAsync(new FederationUserTokenEntity
        {
            UserId = user.Id,
            ServerId = homeServer.Id,
            AccessToken = result.AccessToken,
            RefreshToken = result.RefreshToken,
            ExpiresAt = DateTime.UtcNow.AddSeconds(result.ExpiresInSeconds > 0 ? result.ExpiresInSeconds : 300)
        }, CancellationToken.None).GetAwaiter().GetResult();

        // Локальная сессия: device-id из запроса или cookie, cookie на домене из настроек
        var httpContext = _httpContextAccessor.HttpContext!;
        var request = httpContext.Request;
        // Device id precedence: the DeviceId from the login body, else a non-empty device cookie
        // from an earlier session, else a fresh GUID; with an empty DeviceId and no cookie a new
        // id is generated and then written back by AddDeviceCookie below.
        var deviceUid = string.IsNullOrEmpty(loginCredentials.DeviceId)
            ? (request.Cookies.TryGetValue(TokenResponseExtension.NameDeviceUidCookie, out var cookieDeviceUid) && !string.IsNullOrEmpty(cookieDeviceUid)
                ? cookieDeviceUid
                : Guid.NewGuid().ToString())
            : loginCredentials.DeviceId;

        var device = _deviceManager.GetOrAddDevice(deviceUid);
        // The request's API context is attached to the user object before that object is handed to
        // token issuance and to MapShort below.
        user.ApiContext = request.GetApiContext();
        // The local session token entity is issued by this server and is separate from the home
        // server tokens stored above; the request IP and the fixed label Federation are passed
        // with it.
        var tokenEntity = _authTokenService.GetAuthTokenEntity(user, device, request.GetIp(), "Federation");

        // Resolved from the request's Host, so different hosts served by this instance can receive
        // different cookie domains.
        var domain = GetDomain(request);
        var response = httpContext.Response;

        // The leading dot widens the cookie to the domain and its subdomains: a resolved domain D
        // becomes .D for both the auth cookie and the device cookie.
        response.AddAuthCookie(tokenEntity, $".{domain}", true);
        response.AddDeviceCookie(request, $".{domain}", deviceUid, true);

        // The user's confirmation requests feed the short user mapping.
        var confirmRequests = _confirmRequestsRepository.GetByUserId(user.Id);
        // The response carries the local session tokens, the short user view and the user's module
        // access entries converted to strings.
        var authResponse = new AuthResponse
        {
            Tokens = tokenEntity,
            User = user.MapShort(confirmRequests),
            ModulesAccess = _moduleAccessService.GetUserAccess(user.Id).Select(x => x.ToString()).ToList()
        };
        // Permission codes are added only when mapping produced a user view.
        if (authResponse.User != null)
        {
            authResponse.User.Permissions = _userPermissionService.GetPermissionCodes(user);
        }

        // Success is wrapped in the common ApiResponse envelope with status Ok; the cookies are
        // already on the response at this point.
        return new OkObjectResult(new ApiResponse(authResponse, ApiStatusCode.Ok));
    }

    /// <summary>
    /// Client-secret OAuth2-клиента: БД этого сервера, затем конфигурация.
    /// </summary>
    private string? ResolveClientSecret()
    {
        // This server's own federation record; a non-empty OAuth client secret stored there takes
        // precedence over configuration.
        var self = _serverRepository.GetSelfAsync(CancellationToken.None).GetAwaiter().GetResult();
        if (self != null && !string.IsNullOrEmpty(self.OwnOAuthClientSecret))
        {
            return self.OwnOAuthClientSecret;
        }

        // Used when there is no self record or its secret is empty; yields null when the key is
        // not configured.
        return _configuration["Federation:OAuthClientSecret"];
    }

    /// <summary>Доменная часть для cookie сессии: MessageSettings по Host запроса, затем default.</summary>
    private string GetDomain(HttpRequest request)
    {
        // The raw Host header as sent by the client, which may include a port.
        var host = request.Headers.Host;
        // A host-specific domain setting wins; otherwise the default setting is read, with
        // TokenResponseExtension.DefaultDomain passed to GetDefault as the fallback value.
        return _messageSettingsService.GetByHost(TokenResponseExtension.KeyDomain, host)
                               ?? _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
    }

    /// <inheritdoc />
    public IActionResult HowMany() => _inner.HowMany();

    /// <inheritdoc />
    public object LoginKerberos(Contracts.Models.User currentUser) => _inner.LoginKerberos(currentUser);

    /// <inheritdoc />
    public IActionResult EmailActivation(UsersRequest request) => _inner.EmailActivation(request);

    /// <inheritdoc />
    public IActionResult SendCode(SendCodeRequest request) => _inner.SendCode(request);

    /// <inheritdoc />
    public IActionResult CheckCode(Contracts.Chat.V2.Contacts.CheckCodeRequest request) => _inner.CheckCode(request);

    /// <inheritdoc />
    public IActionResult AddUser(Contracts.Chat.V2.Contacts.CheckCodeRequest request, Contracts.Models.User currentUser) => _inner.AddUser(request, currentUser);

    /// <inheritdoc />
    public IActionResult Register(Contracts.Chat.V2.Contacts.CheckCodeRequest request) => _inner.Register(request);

    /// <inheritdoc />
    public IActionResult CheckCodeWithSetUserPassword(Contracts.Chat.V2.Contacts.CheckCodeWithSetUserPasswordRequest request) => _inner.CheckCodeWithSetUserPassword(request);

    /// <inheritdoc />
    public IActionResult AddEmail(AddEmailRequest request, Contracts.Models.User currentUser) => _inner.AddEmail(request, currentUser);

    /// <inheritdoc />
    public IActionResult Forgot(ForgotPwdRequest request) => _inner.Forgot(request);

    /// <inheritdoc />
    public IActionResult BulkForgot(BulkForgotPwdRequest request, Contracts.Models.User currentUser) => _inner.BulkForgot(request, currentUser);

    /// <inheritdoc />
    public IActionResult Refresh(Contracts.Chat.V2.Contacts.RefreshTokenData request) => _inner.Refresh(request);

    /// <inheritdoc />
    public IActionResult Logout(Contracts.Models.User currentUser) => _inner.Logout(currentUser);

    /// <inheritdoc />
    public IActionResult CloseSessions(CloseSessionsRequest request, Contracts.Models.User currentUser) => _inner.CloseSessions(request, currentUser);

    /// <inheritdoc />
    public IActionResult ChangePassword(ChangePasswordRequest request, Contracts.Models.User currentUser) => _inner.ChangePassword(request, currentUser);

    /// <inheritdoc />
    public IActionResult UserDataExists(string field, ExistField existField, long? userId) => _inner.UserDataExists(field, existField, userId);

    /// <inheritdoc />
    public IActionResult EmailExists(string email) => _inner.EmailExists(email);

    /// <inheritdoc />
    public IActionResult ResetPassword(ResetPasswordRequest request, Contracts.Models.User currentUser) => _inner.ResetPassword(request, currentUser);

    /// <inheritdoc />
    public IActionResult LoginResetPassword(ResetPasswordRequest request) => _inner.LoginResetPassword(request);

    /// <inheritdoc />
    public IActionResult CheckCodeWithSetPasswordByUser(Contracts.Chat.V2.Contacts.CheckCodeWithSetUserPasswordRequest request) => _inner.CheckCodeWithSetPasswordByUser(request);

    /// <inheritdoc />
    public IActionResult CheckSetPasswordCode(string code) => _inner.CheckSetPasswordCode(code);
}
