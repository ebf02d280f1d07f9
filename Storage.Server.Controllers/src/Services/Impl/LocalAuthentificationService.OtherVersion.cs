/*
 * Turns the credentials on an HTTP request into an ASP.NET Core AuthenticateResult whose ticket
 * wraps a LocalClaimsPrincipal built around a UserIdentity. The header entry point
 * GetAuthenticateResult(HttpContext, ...) picks a branch by scheme prefix (Bearer, Basic,
 * Negotiate) and turns Basic and Negotiate credentials into an internal auth token. It then tries
 * that token as an encrypted cookie value, then the ticket cache, and finally a direct login
 * through IAuthService. AuthenticateByCookie reaches the same cookie logic from the UI auth
 * cookie. Every success first passes CanAccessByModule and the IP filter, and tickets are shared
 * through _cache.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Auth;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Auth.Exceptions;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Impl.Auth;
using System;
using System.Linq;
using TokenResponseExtension = Storage.Server.Services.TokenResponseExtension;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// Implements ILocalAuthentificationService; the Basic, token-user and ignore caches are created by
/// each instance, while the user, ticket and call-counter caches are injected and may be shared.
/// </summary>
public sealed class LocalAuthentificationService : ILocalAuthentificationService
{
    /// <summary>
    /// Количество секунд жизни Authentication Ticket для токена в кеше
    /// Если измениться, то хороше бы пересчитать в соответсвии с изменениями
    /// </summary>
    private static readonly int _ticketCacheSecconds = 45;
    /// <summary>
    /// Basic login results keyed by the whole Authorization header string, "Basic " prefix
    /// included; filled only by GetBasicAuth.
    /// </summary>
    private readonly ICache<string, AuthTokenEntity> _cacheBasicAuth;
    /// <summary>
    /// Users by id; GetUser and AuthenticateByBearerHeader store entries for 600 after a repository
    /// read.
    /// </summary>
    private readonly ICache<long, User?> _cacheUser;
    /// <summary>
    /// Per-login call counters; GetBasicAuth creates one the first time a login is seen and
    /// increments it on every Basic attempt.
    /// </summary>
    private readonly ICache<string, MethodCallIteration> _methodCallIteration;
    /// <summary>
    /// Authentication tickets stored for 45 each; cookie logins key them by the GetSha1Hash digest
    /// of the cookie, header and bearer logins by the raw token, so one cache holds both kinds of
    /// key.
    /// </summary>
    private readonly ICache<string, AuthenticationTicket?> _cache;
    /// <summary>
    /// Cookie values whose processing threw, mapped to the exception message, so
    /// AuthenticateByCookie can reject the same cookie at once instead of repeating the failing
    /// work.
    /// </summary>
    private readonly ICache<string, string?> _cacheIgnore;
    /// <summary>
    /// Users behind cached tickets, stored for twice the ticket lifetime (90 against 45) so that a
    /// ticket hit can still re-run the module and IP checks.
    /// </summary>
    private readonly ICache<string, User?> _tokenUserCache;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IAuthTokenService _authTokenService;
    private readonly IAuthService _authService;
    private readonly IUserRepository _userRepository;
    private readonly IDeviceRepository _deviceRepository;
    private readonly IIpFilterService _ipFilterService;
    private readonly OAuth20ServerService _oAuth20ServerService;
    private readonly IKerberosService _kerberosService;
    private readonly ILogger _logger;
    private readonly IModuleAccessService _moduleAccessService;
    private readonly Kerberos.NET.KerberosValidator _validator;


    public LocalAuthentificationService(ICache<long, User?> cacheUser, ICache<string, AuthenticationTicket?> cache,
        IMessageSettingsService messageSettingsService, ILoggerFactory logger,
        ICache<string, MethodCallIteration> methodCallIteration, IAuthTokenService authTokenService,
        IAuthService authService, IUserRepository userRepository, IDeviceRepository deviceRepository,
        IIpFilterService ipFilterService, OAuth20ServerService oAuth20ServerService,
        IKerberosService kerberosService, IModuleAccessService moduleAccessService)
    {
        // The logger category is BasicAuthenticationHandler, so messages from this class appear
        // under that handler's name.
        _logger = logger.CreateLogger<BasicAuthenticationHandler>();
        _cacheUser = cacheUser;
        _cache = cache;
        _messageSettingsService = messageSettingsService;
        _methodCallIteration = methodCallIteration;
        _authTokenService = authTokenService;
        _authService = authService;
        _userRepository = userRepository;
        _deviceRepository = deviceRepository;
        _ipFilterService = ipFilterService;
        _oAuth20ServerService = oAuth20ServerService;
        _kerberosService = kerberosService;

        // These three caches are built here instead of injected, so their contents belong to this
        // instance alone.
        _cacheBasicAuth = new Cache<string, AuthTokenEntity>(43200);
        _tokenUserCache = new Cache<string, User?>();
        _cacheIgnore = new Cache<string, string?>(60);
        _moduleAccessService = moduleAccessService;
    }

    /// <summary>
    /// Resolves the user for a token: a null token gives null, a cached user is returned directly,
    /// otherwise the repository is read and its result stored in _cacheUser for 600.
    /// </summary>
    public User? GetUser(AccessToken? accessToken)
    {
        if (accessToken == null)
        {
            return null;
        }

        var userId = accessToken.UserId;
        // Получение пользователя
        var user = _cacheUser[userId];
        // A null entry counts as a miss, so a user absent from the repository is looked up again
        // on every call.
        if (user != null)
        {
            return user;
        }

        user = _userRepository.Get(userId);

        _cacheUser.SetValue(userId, user, 600);
        return user;
    }

    /// <summary>
    /// Reads the UI auth cookie and hands it to AuthByEncryptCookie; when that returns false
    /// without throwing, the failure result it set is passed through unchanged.
    /// </summary>
    public bool AuthenticateByCookie(HttpRequest httpRequest,
        string ip,
        out AuthenticateResult? authenticateResult,
        HttpResponse response,
        AuthenticationScheme scheme)
    {
        var authToken = string.Empty;
        try
        {
            authToken = httpRequest.Cookies[TokenResponseExtension.UiNameAuthCookie];
            // A cookie that threw within the _cacheIgnore lifetime (60 given in the constructor)
            // is rejected with the stored message without touching any other cache or service.
            var exception = _cacheIgnore[authToken];
            if (exception != null)
            {
                authenticateResult = GetFailResult($"Missing cookie _Auth. {exception}");
                return false;
            }

            if (AuthByEncryptCookie(out authenticateResult,
                    authToken,
                    httpRequest,
                    ip,
                    response,
                    scheme))
            {
                return true;
            }
        }
        catch (Exception e)
        {
            // Storing the message here is what makes the early rejection above work for the next
            // request carrying the same cookie.
            _cacheIgnore[authToken] = e.Message;
            _logger.LogError(e, "{EMessage}", e.Message);
            authenticateResult = GetFailResult($"Missing cookie _Auth. {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// Authenticates a cookie-style token in two stages: a ticket-cache hit under the token's
    /// GetSha1Hash digest, re-checked for module and IP; otherwise decoding the token into an
    /// AuthTokenEntity, logging in or refreshing, checking the user and caching a new ticket. The
    /// header path also calls it for tokens longer than 50 characters.
    /// </summary>
    public bool AuthByEncryptCookie(out AuthenticateResult? authenticateResult,
        string? authToken,
        HttpRequest httpRequest,
        string ip,
        HttpResponse response,
        AuthenticationScheme scheme)
    {
        // Assigned first so every false return below that sets no result of its own still carries
        // a failure.
        authenticateResult = AuthenticateResult.Fail("Invalid Authorization Token");
        if (string.IsNullOrWhiteSpace(authToken))
        {
            return false;
        }

        var isDeepLog = _logger.IsEnabled(LogLevel.Information);
        // The digest, not the raw cookie, serves as the cache key and as the value written to
        // logs.
        var authTokenFromCookieHash = authToken.GetSha1Hash();
        var authTicket = _cache[authTokenFromCookieHash];

        if (authTicket != null)
        {
            // The user entry outlives the ticket, so it is normally present on a hit; when it is
            // absent the module and IP checks below are skipped for this request.
            var tokenUser = _tokenUserCache[authTokenFromCookieHash];
            //(обработка случая когда недавно был убран доступ)
            if (tokenUser != null && !CanAccessByModule(tokenUser.Id, httpRequest))
            {
                _logger.LogError("User has not access to module {UserId}", tokenUser.Id);
                authenticateResult = GetFailResult("User has not access to module ");
                return false;
            }

            // The ticket and its User object are reused across requests for up to 45, so the
            // request-specific ApiContext is overwritten on each hit.
            var user = ((authTicket.Principal as LocalClaimsPrincipal)?.CurrentIdentity as UserIdentity)?.User;
            if (user != null)
            {
                user.ApiContext = httpRequest.GetApiContext();
            }

            //(обработка случая когда недавно заблокировали IP)
            if (tokenUser != null && !_ipFilterService.CheckIp(tokenUser, ip))
            {
                _logger.LogError("Blocked IP: {Ip} User: {UserId}", ip, tokenUser.Id);
                authenticateResult = AuthenticateResult.Fail($"Blocked IP: {ip} User: {tokenUser.Id}");
                return false;
            }

            if (isDeepLog)
            {
                _logger.LogInformation("Get data from cache token:{AuthTokenHash};Name:{IdentityName}",
                    authTokenFromCookieHash,
                    authTicket.Principal.Identity.Name);
            }

            authenticateResult = AuthenticateResult.Success(authTicket);
            return true;
        }

        // A null entity means the value could not be read as an auth token, and the method returns
        // false with the default failure.
        var authTokenEntity = GetAuthTokenEntity(authToken);
        if (authTokenEntity != null)
        {
            AccessToken? accessToken = null;
            try
            {
                // Type is copied from the cookie entity because Login receives only the token
                // string.
                accessToken = _authService.Login(authTokenEntity.AuthToken);
                accessToken.Type = authTokenEntity.Type;
            }
            catch (TokenExpiredException)
            {
                // в случае expired token 
                var accessTokenNew = _authService.RefreshToken(authTokenEntity.AuthToken,
                    authTokenEntity.RefreshToken);
                if (isDeepLog)
                {
                    _logger.LogInformation("Refresh old token {AuthTokenHash}", authTokenFromCookieHash);
                }

                // The refreshed values replace the old ones in the entity and the cookie is
                // rewritten, so the client sends the new token next time instead of hitting the
                // expired path on every request.
                authTokenEntity.ExpiredAt = accessTokenNew.ExpiredAt;
                authTokenEntity.RefreshToken = accessTokenNew.RefreshToken;
                authTokenEntity.AuthToken = accessTokenNew.Token;
                authTokenEntity.Type = authTokenEntity.Type;

                var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
                    TokenResponseExtension.DefaultDomain);
                response.AddAuthCookie(authTokenEntity, domain);
                accessToken = accessTokenNew;
            }

            //access token не должен быть нулл, т.к. unauthorized ексепшн прилетает в ексепшн хандлере
            var user = GetUser(accessToken);
            // GetUser gives null when the repository has no such user; the failure message carries
            // the user id and the cookie digest.
            if (user == null)
            {
                _logger.LogError("user not found accessToken {AuthTokenHash}", authTokenFromCookieHash);
                authenticateResult =
                    GetFailResult(
                        $"user not found accessToken;UserId:{accessToken?.UserId};cookie:{authTokenFromCookieHash}");
                return false;
            }

            // Module access is checked before the IP filter, so a request failing both reports the
            // module failure.
            if (!CanAccessByModule(user.Id, httpRequest))
            {
                _logger.LogError("user has not access to module {AuthTokenHash}", authTokenFromCookieHash);
                authenticateResult = AuthenticateResult.Fail("user has not access to module ");
                return false;
            }

            if (!_ipFilterService.CheckIp(user, ip))
            {
                _logger.LogError("Blocked IP: {Ip} User: {UserId}", ip, user.Id);
                authenticateResult = GetFailResult($"Blocked IP: {ip} User: {user.Id}");
                return false;
            }

            // The identity receives the device repository and the current ApiContext; the ticket
            // is named after the scheme being authenticated.
            var ticket = new AuthenticationTicket(
                new LocalClaimsPrincipal(new UserIdentity(accessToken,
                    user,
                    _deviceRepository,
                    httpRequest.GetApiContext())), scheme.Name);
            // The ticket lives 45 and its user 90, so once the ticket expires the next request
            // goes through the full login path again even though the user entry remains.
            _cache.SetValue(authTokenFromCookieHash, ticket, _ticketCacheSecconds);
            _tokenUserCache.SetValue(authTokenFromCookieHash, user, _ticketCacheSecconds * 2);

            if (isDeepLog)
            {
                _logger.LogInformation("Set data to cache token:{AuthTokenHash};Id:{UserId};Email:{UserEmail}",
                    authTokenFromCookieHash,
                    user.Id,
                    user.Email);
            }

            authenticateResult = AuthenticateResult.Success(ticket);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Turns a Basic Authorization header into an AuthTokenEntity, cached per header string. After
    /// removing "Basic ", the Base64 payload is decoded as UTF-8 and split at the first colon only,
    /// so "alice:pa:ss" gives login "alice" and password "pa:ss". A payload without a colon skips
    /// the login, and malformed Base64 throws to the caller.
    /// </summary>
    public AuthTokenEntity? GetBasicAuth(string? token, string? deviceUid)
    {
        var result = _cacheBasicAuth[token];
        if (result == null)
        {
            var data = Convert.FromBase64String(token.Replace("Basic ", ""));
            var usernamePassword =
                System.Text.Encoding.UTF8.GetString(data)
                    .Split(':', 2);
            if (usernamePassword.Length == 2)
            {
                var password = usernamePassword[1];
                var login = usernamePassword[0];

                // The counter is created on first use of a login and incremented before
                // MultiLogin, so unsuccessful attempts are counted too.
                var m = _methodCallIteration[login];
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("try to login basic auth {Login}", login);
                }

                if (m == null)
                {
                    m = new MethodCallIteration(login);
                    _methodCallIteration[login] = m;
                }

                m.Increment();
                result = _authTokenService.MultiLogin(new LoginRequest
                {
                    Login = login,
                    Password = password,
                    DeviceId = deviceUid
                });
            }

            _cacheBasicAuth[token] = result;
        }

        return result;
    }

    /// <summary>
    /// Writes null under the GetSha1Hash digest of the cookie token, so the next request with that
    /// cookie goes through login again.
    /// </summary>
    public void Logout(string? authToken)
    {
        if (string.IsNullOrWhiteSpace(authToken))
        {
            return;
        }

        var authTokenFromCookieHash = authToken.GetSha1Hash();
        _cache[authTokenFromCookieHash] = null;
    }

    /// <summary>
    /// Counts entries of both key kinds, hashed cookie tokens and raw header tokens.
    /// </summary>
    public long GetTicketCount()
    {
        return _cache.Count();
    }

    /// <summary>
    /// Empties the user and ticket caches; the Basic, ignore and token-user caches keep their
    /// entries.
    /// </summary>
    public void ClearCache()
    {
        _cacheUser.Clear();
        _cache.Clear();
    }

    public AuthenticateResult GetFailResult(string invalidAuthorizationHeader)
    {
        return AuthenticateResult.Fail(invalidAuthorizationHeader);
    }

    /// <summary>
    /// Allows the request when it has no module header or its path contains "/api/v1/settings";
    /// otherwise the header must parse as a Modules value present in the user's access list from
    /// IModuleAccessService. An unparsable header denies access; Enum.TryParse also accepts numeric
    /// text, which parses even when no named member has that number.
    /// </summary>
    public bool CanAccessByModule(long userId, HttpRequest httpRequest)
    {
        if (!httpRequest.Headers.ContainsKey(TokenResponseExtension.NameModuleHeader)
            || httpRequest.Path.Value.Contains("/api/v1/settings"))
        {
            return true;
        }
        
        if (!Enum.TryParse(httpRequest.Headers[TokenResponseExtension.NameModuleHeader], out Modules module))
        {
            return false;
        }

        var isSuccess = _moduleAccessService.GetUserAccess(userId).Any(x => x == module);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Check module success: {UserId}, {Modules}, {IsSuccess}", userId, module, isSuccess);
        }
        
        return isSuccess;
    }

    private static AuthTokenEntity? GetAuthTokenEntity(string value)
    {
        return TokenResponseExtension.GetAuthTokenEntity(value);
    }


    /// <summary>
    /// Returns the device id from the device cookie unchanged; when the cookie is missing, or holds
    /// one particular fixed value, a new GUID is written through AddDeviceUid and returned instead.
    /// </summary>
    public string CheckDevice(HttpRequest httpRequest, HttpResponse response)
    {
        ArgumentNullException.ThrowIfNull(httpRequest);
        //generate new uid
        var uid = Guid.NewGuid().ToString();
        if (httpRequest.Cookies.TryGetValue(TokenResponseExtension.NameDeviceUidCookie, out var cookieDeviceUid))
        {
            if (cookieDeviceUid == "147e7ba0-fa13-32c6-c2cc-dcb5c96f618b70a24ec1")
            {
                AddDeviceUid(uid, response);
            }
            else
            {
                //raw data
                uid = cookieDeviceUid;
            }
        }
        else
        {
            AddDeviceUid(uid, response);
        }

        return uid;
    }

    /// <summary>
    /// Writes the device cookie for the configured domain with a leading dot. The old cookie is
    /// deleted and overwritten with an empty value dated a day in the past, then the new uid is
    /// appended with a two-year expiry.
    /// </summary>
    public void AddDeviceUid(string uid, HttpResponse response)
    {
        var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
            TokenResponseExtension.DefaultDomain);
        domain = "." + domain;
        var options = new CookieOptions
        {
            Domain = domain, Expires = new DateTimeOffset(DateTime.UtcNow.AddDays(-1), TimeSpan.Zero)
        };
        response.Cookies.Delete(TokenResponseExtension.NameDeviceUidCookie);
        response.Cookies.Append(TokenResponseExtension.NameDeviceUidCookie, string.Empty, options);

        options = new CookieOptions
        {
            Domain = domain, Expires = new DateTimeOffset(DateTime.UtcNow.AddYears(2), TimeSpan.Zero)
        };
        response.Cookies.Append(TokenResponseExtension.NameDeviceUidCookie, uid, options);
    }

    /// <summary>
    /// Validates a Bearer token with OAuth20ServerService and builds a ticket from a new
    /// AccessToken made from the payload. The ticket is cached under the raw token for 45 without a
    /// _tokenUserCache entry, so the ticket-cache check in GetAuthenticateResult, which needs both
    /// entries, does not reuse it.
    /// </summary>
    public bool AuthenticateByBearerHeader(HttpRequest httpRequest,
        string token,
        out AuthenticateResult? authenticateResult,
        string ip,
        AuthenticationScheme scheme)
    {
        if (!_oAuth20ServerService.ValidateToken(token, out var payload, out var message))
        {
            authenticateResult = GetFailResult(message);
            return false;
        }

        // A cached user skips the repository; a miss reads it and stores the result for 600.
        var user = _cacheUser[payload.UserId];
        if (user == null)
        {
            user = _userRepository.Get(payload.UserId);

            _cacheUser.SetValue(payload.UserId, user, 600);
        }

        if (user == null)
        {
            authenticateResult = GetFailResult("Invalid Authorization Header");
            return false;
        }

        if (!CanAccessByModule(user.Id, httpRequest))
        {
            _logger.LogError("User has not access to module {UserId}", user.Id);
            authenticateResult = GetFailResult("User has not access to module ");
            return false;
        }

        if (!_ipFilterService.CheckIp(user, ip))
        {
            _logger.LogError("IP blocked IP: {Ip} User: {UserId}", ip, user.Id);
            authenticateResult = AuthenticateResult.Fail($"IP blocked IP: {ip} User: {user.Id}");
            return false;
        }

        // A payload without Exp leaves ExpiredAt at default(DateTime).
        var accessToken = new AccessToken
        {
            Token = token,
            ExpiredAt = payload.Exp?.UnixTimeStampToDateTime() ?? default,
            UserId = payload.UserId,
            Ip = ip
        };

        var ticket = new AuthenticationTicket(
            new LocalClaimsPrincipal(new UserIdentity(accessToken,
                user,
                _deviceRepository,
                httpRequest.GetApiContext())), scheme.Name);
        _cache.SetValue(token, ticket, _ticketCacheSecconds);
        authenticateResult = AuthenticateResult.Success(ticket);
        return true;
    }

    /// <summary>
    /// Caches a ticket for an identity that has already passed the checks: the ticket for 45 and
    /// the user for 90, both under the raw token, which is what the header path's ticket-cache
    /// check reads. A blank token gives null, which the caller turns into a failure.
    /// </summary>
    public AuthenticateResult? GetAuthenticateResult(
        string token,
        UserIdentity userIdentity,
        AuthenticationScheme scheme)
    {
        ArgumentNullException.ThrowIfNull(userIdentity);
        ArgumentNullException.ThrowIfNull(scheme);
        if (!string.IsNullOrWhiteSpace(token))
        {
            var ticket = new AuthenticationTicket(
                new LocalClaimsPrincipal(userIdentity), scheme.Name);
            //записать в кеш тикет
            _cache.SetValue(token, ticket, _ticketCacheSecconds);
            _tokenUserCache.SetValue(token, userIdentity.User, _ticketCacheSecconds * 2);

            return AuthenticateResult.Success(ticket);
        }

        return null;
    }


    // Взять авторизационный отпечаток
    public AuthenticateResult? GetAuthenticateResult(HttpContext context, string ip, string uid,
        AuthenticationScheme scheme)
    {
        // Order of work: read the header, dispatch by prefix, try long values as cookie tokens,
        // then the ticket cache, then a full login; any exception in these steps becomes the
        // generic failure.
        ArgumentNullException.ThrowIfNull(context);
        var request = context.Request;
        var response = context.Response;
        UserIdentity? userIdentity = null;
        var newToken = string.Empty;
        var invalidAuthorizationHeader = "Invalid Authorization Header";
        try
        {
            // Header
            var tokenVal = request.Headers[TokenResponseExtension.NameAuthHeader];
            // The primary header value is trimmed; when it is empty, the second header name is
            // read instead and left untrimmed.
            newToken = tokenVal.ToString()?.Trim();
            if (string.IsNullOrEmpty(newToken))
            {
                tokenVal = request.Headers[TokenResponseExtension.NameAuthHeaderLow];
                newToken = tokenVal.ToString();
            }

            if (string.IsNullOrEmpty(newToken))
            {
                return GetFailResult(invalidAuthorizationHeader);
            }

            // A Bearer token that fails validation is not rejected here; the stripped token
            // continues through the cookie, cache and login steps below.
            if (newToken.StartsWith("Bearer "))
            {
                newToken = newToken.Replace("Bearer ", "").Trim();
                if (AuthenticateByBearerHeader(request, newToken, out var tokenAuthResult, ip, scheme))
                {
                    return tokenAuthResult;
                }
            }
            else if (newToken.StartsWith("Basic "))
            {
                //basic auth
                var authTokenEntity = GetBasicAuth(newToken, uid);
                // When Basic login yields nothing, newToken keeps the full "Basic ..." header and
                // goes to the later steps as is.
                if (authTokenEntity != null)
                {
                    newToken = authTokenEntity.AuthToken;
                }
            }
            else if (newToken.StartsWith("Negotiate "))
            {
                // Kerberos validation yields an auth token entity whose cookie is set on the
                // response for the dotted domain before its token replaces the header value.
                var authTokenEntity = _kerberosService.Validate(newToken, uid, ip);
                var kDomain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
                    TokenResponseExtension.DefaultDomain);
                response.AddAuthCookie(authTokenEntity, "." + kDomain);
                newToken = authTokenEntity.AuthToken;
            }

            // Values longer than 50 characters are first tried as an encrypted cookie token; a
            // false result falls through to the cache and login steps.
            if (newToken.Length > 50 && AuthByEncryptCookie(out var byCookieAuthResult, newToken, request,
                    ip, response, scheme))
            {
                return byCookieAuthResult;
            }

            // A ticket is reused only when both ticket and user are cached, which
            // GetAuthenticateResult(token, ...) writes together; the user is re-checked for module
            // and IP because access may have changed since caching.
            var ticket = _cache[newToken];
            var tokenUser = _tokenUserCache[newToken];
            if (ticket != null && tokenUser != null)
            {
                //(обработка случая когда недавно был убран доступ)
                if (!CanAccessByModule(tokenUser.Id, request))
                {
                    return AuthenticateResult.Fail("user has not access to module ");
                }

                //(обработка случая когда недавно заблокировали IP)
                if (!_ipFilterService.CheckIp(tokenUser, ip))
                {
                    _logger.LogError("IP blocked IP: {Ip} User: {TokenUserId}", ip, tokenUser.Id);
                    return GetFailResult($"Blocked IP: {ip} User: {tokenUser.Id}");
                }

                return AuthenticateResult.Success(ticket);
            }

            // Получение токена
            var accessToken = _authService.Login(newToken);
            // Login either returns a token or throws, and a throw ends in the catch below.
            var user = GetUser(accessToken);
            if (user == null)
            {
                return GetFailResult(
                    $"User not found accessToken;UserId:{accessToken?.UserId};cookie:{newToken.GetSha1Hash()}");
            }

            if (!CanAccessByModule(user.Id, request))
            {
                return GetFailResult("User has not access to module ");
            }

            if (!_ipFilterService.CheckIp(user, ip))
            {
                _logger.LogError("IP blocked IP: {Ip} User: {UserId}", ip, user.Id);
                return GetFailResult($"Blocked IP: {ip} User: {user.Id}");
            }

            // Puts the user under the "User" key of HttpContext.Items for the rest of the request.
            context.Items["User"] = user;
            userIdentity = new UserIdentity(accessToken,
                user,
                _deviceRepository,
                request.GetApiContext());
        }
        catch (Exception ex)
        {
            // Parsing, login and service errors all end here, logged with their message but
            // reported only as the generic failure.
            _logger.LogError(ex, "{ExMessage}", ex.Message);
            return GetFailResult(invalidAuthorizationHeader);
        }

        // Reached only after the login path succeeded, so the identity is set; this caches the
        // ticket under the raw token and returns the success.
        var authenticateResult = GetAuthenticateResult(newToken, userIdentity, scheme);
        if (authenticateResult != null)
        {
            return authenticateResult;
        }

        return GetFailResult(invalidAuthorizationHeader);
    }
}
