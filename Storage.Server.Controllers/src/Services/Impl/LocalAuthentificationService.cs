/*
 * Authenticates HTTP requests for the storage server. It turns an auth cookie, an Authorization
 * header (Bearer, Basic or Negotiate) or an X-Federation-Home header into an ASP.NET Core
 * AuthenticateResult. Each path resolves a User and, before it succeeds, usually applies the same
 * gate in order: the blocked-account check, module access taken from the module header, then the
 * IP filter. Only then does it wrap the user in a LocalClaimsPrincipal/UserIdentity ticket.
 * In-memory caches sit in front of the costly steps: tickets and users keyed by a token or its
 * SHA-1 hash, Basic and Kerberos token entities keyed by a SHA-256 of the header, negative caches
 * for failed Basic logins and broken cookies, and users by id. The header entry point evicts a
 * cached Basic/Kerberos entry that led to failure and retries once from the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Kerberos.NET;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Storage.Server.Common;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Auth.Exceptions;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Impl.Auth;
using CardDavController = DevGroup.CardDav.Mvc.CardDavController;

namespace Storage.Server.Controllers.Services.Impl
{
    /// <summary>
    /// The constructor creates the Basic, failed-Basic, Kerberos, token-user and ignore caches
    /// itself, so their contents live only as long as this instance. The ticket, user-by-id and
    /// call-iteration caches come from the container.
    /// </summary>
    public sealed class LocalAuthentificationService : ILocalAuthentificationService
    {
        /// <summary>
        /// 43200 seconds is 12 hours. It is the upper bound for reusing a successful Basic login's
        /// token entity, and the exact TTL when that entity has no expiry.
        /// </summary>
        private const int BasicCacheMaxSeconds = 43200;
        /// <summary>
        /// 600 seconds (10 minutes) caps Kerberos token entries. It is also the TTL used for every
        /// user-by-id entry written to _cacheUser.
        /// </summary>
        private const int KerberosCacheMaxSeconds = 600;
        /// <summary>
        /// After a failed Basic login, the same header is rejected for 30 seconds without calling
        /// the login service again.
        /// </summary>
        private const int BasicFailedCacheSeconds = 30;
        /// <summary>
        /// Floor for GetTokenCacheSeconds, so a token close to expiry is still stored for at least
        /// 30 seconds.
        /// </summary>
        private const int MinTokenCacheSeconds = 30;
        // На 60 секунд раньше, чтобы токен не "протух" между проверкой в кэше и обработкой запроса.
        private const int TokenExpirationReserveSeconds = 60;
        /// <summary>
        /// Failure text for tokens that belong to an external application client, on both the
        /// Bearer and the local-login path.
        /// </summary>
        private const string RestrictedClientTokenMessage = "Token is issued for an external application and does not grant API access";
        /// <summary>
        /// Only the presence of a non-null value in _cacheBasicFailed matters; the text itself is
        /// never read.
        /// </summary>
        private const string FailedMarker = "failed";
        private readonly IConnectionRepository _connectionRepository;
        /// <summary>
        /// Keyed by the SHA-256 hex of the whole "Basic ..." header, so the password is never a
        /// cache key. The value is the entity returned by MultiLogin.
        /// </summary>
        private readonly ICache<string, AuthTokenEntity> _cacheBasicAuth;
        /// <summary>
        /// Filled by GetUser and the Bearer path with a 600-second TTL. The repository result is
        /// passed to SetValue even when it is null.
        /// </summary>
        private readonly ICache<long, User> _cacheUser;
        /// <summary>
        /// Per-login MethodCallIteration objects. This class creates them and increments them once
        /// before each Basic login attempt that reaches the login service.
        /// </summary>
        private readonly ICache<string, MethodCallIteration> _methodCallIteration;
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// Tickets are keyed in two ways: by the SHA-1 hash of a cookie token
        /// (AuthByEncryptCookie), or by the raw token string (Bearer, federation and
        /// GetAuthenticateResult). Logout therefore deletes both forms.
        /// </summary>
        private readonly ICache<string, AuthenticationTicket> _cache;
        /// <summary>
        /// Maps a cookie token whose processing threw to the exception message for 60 seconds.
        /// AuthenticateByCookie then fails at once instead of decoding it again.
        /// </summary>
        private readonly ICache<string, string> _cacheIgnore;
        /// <summary>
        /// Uses the same keys as _cache. Written with twice the ticket TTL, except on the
        /// federation path where both share 60 seconds.
        /// </summary>
        private readonly ICache<string, User> _tokenUserCache;
        /// <summary>
        /// Negative cache for Basic headers, keyed like _cacheBasicAuth.
        /// </summary>
        private readonly ICache<string, string> _cacheBasicFailed;
        /// <summary>
        /// Keyed by the SHA-256 hex of the whole "Negotiate ..." header.
        /// </summary>
        private readonly ICache<string, AuthTokenEntity> _cacheKerberos;
        private readonly IAuthTokenService _authTokenService;
        private readonly IAuthService _authService;
        private readonly IUserRepository _userRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IIpFilterService _ipFilterService;
        private readonly OAuth20ServerService _oAuth20ServerService;
        private readonly IKerberosService _kerberosService;
        private readonly ILogger _logger;
        private readonly IModuleAccessService _moduleAccessService;
        private readonly KerberosValidator _validator;

        public LocalAuthentificationService(ICache<long, User> cacheUser,
            ICache<string, AuthenticationTicket> cache,
            IMessageSettingsService messageSettingsService,
            ILoggerFactory logger,
            ICache<string, MethodCallIteration> methodCallIteration,
            IAuthTokenService authTokenService,
            IAuthService authService,
            IUserRepository userRepository,
            IDeviceRepository deviceRepository,
            IIpFilterService ipFilterService,
            OAuth20ServerService oAuth20ServerService,
            IKerberosService kerberosService,
            IModuleAccessService moduleAccessService,
            IConnectionRepository connectionRepository)
        {
            _connectionRepository = connectionRepository;
            // Log entries go out under the BasicAuthenticationHandler category, not this class's
            // own.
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
            _cacheBasicAuth = new Cache<string, AuthTokenEntity>(BasicCacheMaxSeconds);
            _cacheBasicFailed = new Cache<string, string>(BasicFailedCacheSeconds);
            _cacheKerberos = new Cache<string, AuthTokenEntity>(KerberosCacheMaxSeconds);
            // Created without a default TTL; every write to it in this class supplies one.
            _tokenUserCache = new Cache<string, User>();
            // Entries for cookies that failed to process expire after the same 60 seconds used as
            // the token expiry reserve.
            _cacheIgnore = new Cache<string, string>(TokenExpirationReserveSeconds);
            _moduleAccessService = moduleAccessService;
        }

        // Время жизни записи AuthenticationTicket = min(_ticketCacheSecconds, до окончания сессии).
        private static readonly int _ticketCacheSecconds = 45;

        /// <summary>
        /// Returns null for a null token. Otherwise it reads the user-by-id cache and falls back to
        /// the repository, writing the result back for 600 seconds.
        /// </summary>
        public User GetUser(AccessToken accessToken)
        {
            if (accessToken == null)
            {
                return null;
            }

            long userId = accessToken.UserId;
            User user = _cacheUser[userId];
            if (user != null)
            {
                return user;
            }

            user = _userRepository.Get(userId);
            _cacheUser.SetValue(userId, user, KerberosCacheMaxSeconds);

            return user;
        }

        /// <summary>
        /// Reads the UI auth cookie and rejects it at once if it is in the ignore cache. Otherwise
        /// it delegates to AuthByEncryptCookie. Any exception stores the message against the cookie
        /// for 60 seconds, so repeated requests with the same broken cookie skip the work.
        /// </summary>
        public bool AuthenticateByCookie(HttpRequest httpRequest,
            string ip,
            out AuthenticateResult authenticateResult,
            HttpResponse response,
            AuthenticationScheme scheme)
        {
            // Starts as an empty string so the catch block still has a key if reading the cookie
            // throws.
            string authToken = "";
            try
            {
                authToken = httpRequest.Cookies[TokenResponseExtension.UiNameAuthCookie];
                string ignoreResult = _cacheIgnore[authToken];
                if (ignoreResult != null)
                {
                    authenticateResult = GetFailResult("Missing cookie _Auth. " + ignoreResult);
                    return false;
                }

                if (AuthByEncryptCookie(out authenticateResult, authToken, httpRequest, ip, response, scheme))
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                _cacheIgnore[authToken] = exception.Message;
                _logger.LogError(exception, "{EMessage}", exception.Message);
                authenticateResult = GetFailResult("Missing cookie _Auth. " + exception.Message);
            }

            return false;
        }

        /// <summary>
        /// Serves a cached ticket keyed by the SHA-1 of the cookie when its session is still
        /// active. Otherwise it decodes the cookie into an AuthTokenEntity and logs in, refreshing
        /// on expiry and re-issuing the cookie. It then checks the user and caches a new ticket.
        /// </summary>
        public bool AuthByEncryptCookie(out AuthenticateResult authenticateResult,
            string authToken,
            HttpRequest httpRequest,
            string ip,
            HttpResponse response,
            AuthenticationScheme scheme)
        {
            // Every early false return that does not overwrite it carries this generic failure.
            authenticateResult = AuthenticateResult.Fail("Invalid Authorization Token");

            if (string.IsNullOrWhiteSpace(authToken))
            {
                return false;
            }

            bool isInformation = _logger.IsEnabled(LogLevel.Information);
            // The SHA-1 hash is the cache key and the only form of the token written to the logs
            // below.
            string cacheKey = StringHelper.GetSha1Hash(authToken);
            AuthenticationTicket cacheTicket = _cache[cacheKey];

            // For session-managed tokens this asks the connection repository on every cache hit. A
            // ticket whose session has ended is dropped and the full login path runs instead.
            if (cacheTicket != null &&
                IsCachedSessionTokenExpired(((cacheTicket.Principal as LocalClaimsPrincipal)?.CurrentIdentity as UserIdentity)?.AccessToken))
            {
                cacheTicket = null;
            }

            if (cacheTicket != null)
            {
                // The module and IP checks on this path run only when the token-user cache still
                // has the user. A ticket found without it skips those two checks.
                User userFromCache = _tokenUserCache[cacheKey];
                if (userFromCache != null && !CanAccessByModule(userFromCache.Id, httpRequest))
                {
                    _logger.LogError("User has not access to module {UserId}", userFromCache.Id);
                    authenticateResult = GetFailResult("User has not access to module ");
                    return false;
                }

                User user = ((cacheTicket.Principal as LocalClaimsPrincipal)?.CurrentIdentity as UserIdentity)?.User;
                if (user != null)
                {
                    // Mutates the User object held inside the cached ticket, so the API context
                    // reflects the current request.
                    user.ApiContext = FixUserActivityExtension.GetApiContext(httpRequest);
                }

                // Prefers the user stored in the ticket and falls back to the token-user cache.
                AuthenticateResult userBlockedResult = GetBlockedUserResult(user ?? userFromCache);
                if (userBlockedResult != null)
                {
                    authenticateResult = userBlockedResult;
                    return false;
                }

                if (userFromCache != null && !_ipFilterService.CheckIp(userFromCache, ip))
                {
                    _logger.LogError("Blocked IP: {Ip} User: {UserId}", ip, userFromCache.Id);
                    authenticateResult = AuthenticateResult.Fail($"Blocked IP: {ip} User: {userFromCache.Id}");
                    return false;
                }

                if (isInformation)
                {
                    _logger.LogInformation("Get data from cache token:{TokenHash};Name:{IdentityName}", cacheKey,
                        cacheTicket.Principal.Identity.Name);
                }

                RecordConnectionProtocol(httpRequest, ((cacheTicket.Principal as LocalClaimsPrincipal)
                    ?.CurrentIdentity as UserIdentity)?.AccessToken);
                authenticateResult = AuthenticateResult.Success(cacheTicket);
                return true;
            }

            // Decodes the cookie value into a token entity through the string extension. A null
            // result leaves the default failure and returns false.
            AuthTokenEntity authTokenEntity = GetAuthTokenEntity(authToken);
            if (authTokenEntity != null)
            {
                AccessToken accessToken;
                try
                {
                    // An expired access token is not a failure here: TokenExpiredException
                    // switches to the refresh path below.
                    accessToken = _authService.Login(authTokenEntity.AuthToken);
                    accessToken.Type = authTokenEntity.Type;
                }
                catch (TokenExpiredException)
                {
                    AccessToken newToken;
                    try
                    {
                        // Refreshes using the stored token and refresh token. An expired or
                        // invalid refresh token ends the attempt with the default "Invalid
                        // Authorization Token" result.
                        newToken = _authService.RefreshToken(authTokenEntity.AuthToken, authTokenEntity.RefreshToken);
                    }
                    catch (TokenExpiredException)
                    {
                        return false;
                    }
                    catch (InvalidTokenException)
                    {
                        return false;
                    }

                    if (isInformation)
                    {
                        _logger.LogInformation("Refresh old token {TokenHash}", cacheKey);
                    }

                    // Copies the refreshed values into the entity and rewrites the auth cookie, so
                    // the client sends the new token on its next request.
                    authTokenEntity.ExpiredAt = newToken.ExpiredAt;
                    authTokenEntity.RefreshToken = newToken.RefreshToken;
                    authTokenEntity.AuthToken = newToken.Token;
                    authTokenEntity.Type = authTokenEntity.Type;

                    string domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
                        TokenResponseExtension.DefaultDomain);
                    response.AddAuthCookie(authTokenEntity, domain);
                    accessToken = newToken;
                }

                User user = GetUser(accessToken);

                if (user == null)
                {
                    _logger.LogError("user not found token {TokenHash}", cacheKey);
                    authenticateResult = GetFailResult(
                        $"user not found token:{cacheKey};UserId:{accessToken?.UserId}");
                    return false;
                }

                AuthenticateResult userBlockedResult = GetBlockedUserResult(user);
                if (userBlockedResult != null)
                {
                    authenticateResult = userBlockedResult;
                    return false;
                }

                if (!CanAccessByModule(user.Id, httpRequest))

                {
                    _logger.LogError("user has not access to module {TokenHash}", cacheKey);
                    authenticateResult = AuthenticateResult.Fail("user has not access to module ");
                    return false;
                }

                if (!_ipFilterService.CheckIp(user, ip))
                {
                    _logger.LogError("Blocked IP: {Ip} User: {UserId}", ip, user.Id);
                    authenticateResult = GetFailResult($"Blocked IP: {ip} User: {user.Id}");
                    return false;
                }

                // The ticket's identity carries the access token. This is what
                // IsCachedSessionTokenExpired reads on later cache hits.
                AuthenticationTicket authenticationTicket =
                    new(
                        new LocalClaimsPrincipal(new UserIdentity(accessToken, user, _deviceRepository,
                            httpRequest.GetApiContext())),
                        scheme.Name);

                // Example: the session's absolute end is 20 seconds away and the token expires
                // later. That gives a 20-second ticket and a 40-second user entry. A TTL of 0
                // means the session is already over, so nothing is cached and the request still
                // succeeds.
                int ticketTtl = GetSessionCacheSeconds(accessToken);
                if (ticketTtl > 0)
                {
                    _cache.SetValue(cacheKey, authenticationTicket, ticketTtl);
                    _tokenUserCache.SetValue(cacheKey, user, ticketTtl * 2);
                }

                if (isInformation)
                {
                    _logger.LogInformation("Set data to cache token:{TokenHash};Id:{UserId};Email:{UserEmail}", cacheKey,
                        user.Id, user.Email);
                }
                RecordConnectionProtocol(httpRequest, accessToken);
                authenticateResult = AuthenticateResult.Success(authenticationTicket);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Public form of the Basic lookup that drops the cache-hit flag and uses the default Basic
        /// API context.
        /// </summary>
        public AuthTokenEntity GetBasicAuth(string token, string deviceUid)
        {
            return GetBasicAuth(token, deviceUid, out _);
        }

        /// <summary>
        /// Cache-first Basic login. A live cached entity is returned with fromCache set. An entry
        /// within 60 seconds of expiry is deleted. A recent failure short-circuits to null.
        /// Otherwise the header is decoded and MultiLogin is called, and the outcome is cached
        /// positively or negatively.
        /// </summary>
        private AuthTokenEntity GetBasicAuth(string token, string deviceUid, out bool fromCache, ApiContext context = null)
        {
            fromCache = false;
            var cacheKey = GetAuthHeaderCacheKey(token);
            AuthTokenEntity result = _cacheBasicAuth[cacheKey];

            if (result != null)
            {
                // An entity with no expiry always counts as alive; see IsTokenAlive.
                if (IsTokenAlive(result))
                {
                    fromCache = true;
                    return result;
                }

                _cacheBasicAuth.Delete(cacheKey);
            }

            // A failure within the last 30 seconds returns null without checking the password
            // again.
            if (_cacheBasicFailed[cacheKey] != null)
            {
                return null;
            }

            try
            {
                // Strips the "Basic " prefix and base64-decodes the rest as UTF-8. Invalid base64
                // throws into the catch below.
                var bytesBase64 = Convert.FromBase64String(token.Substring("Basic ".Length).Trim());
                string basicAuth = Encoding.UTF8.GetString(bytesBase64);
                // Splits at the first colon, so the password may contain colons: "alice:pa:ss"
                // gives login "alice" and password "pa:ss". With no colon, or a colon at index 0,
                // result stays null and the header is marked failed.
                int delimiter = basicAuth.IndexOf(':');
                if (delimiter > 0)
                {
                    var password = basicAuth.Substring(delimiter + 1);
                    var login = basicAuth.Substring(0, delimiter);
                    MethodCallIteration callIteration = _methodCallIteration[login];
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("try to login basic auth {Login}", login);
                    }

                    if (callIteration == null)
                    {
                        callIteration = new MethodCallIteration(login);
                        _methodCallIteration[login] = callIteration;
                    }

                    callIteration.Increment();
                    // Without a caller-supplied context, the login is tagged with the Basic token
                    // source.
                    result = _authTokenService.MultiLogin(new LoginRequest
                                                                     {
                                                                         Login = login,
                                                                         Password = password,
                                                                         DeviceId = deviceUid,
                                                                         ApiContext = context ?? new ApiContext { TokenSource = AccessTokenSource.Basic },
                                                                     });
                }
            }
            catch
            {
                // Any exception also marks the header failed for 30 seconds before it propagates.
                _cacheBasicFailed.SetValue(cacheKey, FailedMarker);
                throw;
            }

            if (result == null)
            {
                _cacheBasicFailed.SetValue(cacheKey, FailedMarker);
                return null;
            }

            // The TTL follows the token's own expiry, capped at 12 hours; see
            // GetTokenCacheSeconds.
            _cacheBasicAuth.SetValue(cacheKey, result, GetTokenCacheSeconds(result, BasicCacheMaxSeconds));
            return result;
        }

        /// <summary>
        /// Returns a cached Kerberos entity unless it is within 60 seconds of expiry. Otherwise it
        /// validates the header through the Kerberos service. A null validation result is not
        /// cached, so each request retries it, and a stale entry is only replaced when validation
        /// succeeds.
        /// </summary>
        private AuthTokenEntity GetKerberosToken(string header,
            string deviceUid,
            string ip,
            out bool fromCache)
        {
            fromCache = false;
            var cacheKey = GetAuthHeaderCacheKey(header);
            AuthTokenEntity cached = _cacheKerberos[cacheKey];

            if (cached != null && IsTokenAlive(cached))
            {
                fromCache = true;
                return cached;
            }

            AuthTokenEntity token = _kerberosService.Validate(header, deviceUid, ip);
            if (token != null)
            {
                _cacheKerberos.SetValue(cacheKey, token, GetTokenCacheSeconds(token, KerberosCacheMaxSeconds));
            }

            return token;
        }

        /// <summary>
        /// SHA-256 of the UTF-8 header, as 64 upper-case hex characters. A null header hashes as
        /// the empty string.
        /// </summary>
        private static string GetAuthHeaderCacheKey(string header)
        {
            byte[] headerHash = SHA256.HashData(Encoding.UTF8.GetBytes(header ?? string.Empty));
            return Convert.ToHexString(headerHash);
        }

        /// <summary>
        /// A default ExpiredAt means "no expiry" and counts as alive. Otherwise the token must be
        /// valid for more than 60 more seconds.
        /// </summary>
        private static bool IsTokenAlive(AuthTokenEntity token)
        {
            return token.ExpiredAt == default ||
                   token.ExpiredAt > DateTime.UtcNow.AddSeconds(TokenExpirationReserveSeconds);
        }

        /// <summary>
        /// Example with the Kerberos cap of 600: 1000 seconds left gives 940, clamped to 600. 70
        /// seconds left gives 10, raised to 30. An already expired token gives a negative value,
        /// also raised to 30.
        /// </summary>
        private static int GetTokenCacheSeconds(AuthTokenEntity token, int maxSeconds)
        {
            if (token.ExpiredAt == default)
            {
                return maxSeconds;
            }

            return (int)Math.Clamp(
                (token.ExpiredAt - DateTime.UtcNow).TotalSeconds - TokenExpirationReserveSeconds,
                MinTokenCacheSeconds,
                maxSeconds);
        }

        /// <summary>
        /// Removes ticket and user entries under both keying schemes: the SHA-1 hash used by the
        /// cookie path and the raw token used by the header paths. The Basic, Kerberos and
        /// user-by-id caches are left as they are.
        /// </summary>
        public void Logout(string authToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                return;
            }

            string cacheKey = StringHelper.GetSha1Hash(authToken);
            _cache[cacheKey] = null;
            _tokenUserCache.Delete(cacheKey);
            _cache.Delete(authToken);
            _tokenUserCache.Delete(authToken);
        }

        /// <summary>
        /// Counts only ticket-cache entries.
        /// </summary>
        public long GetTicketCount()
        {
            return _cache.Count();
        }

        /// <summary>
        /// Clears the user-by-id, ticket and token-user caches. The Basic, failed-Basic, Kerberos
        /// and ignore caches keep their entries.
        /// </summary>
        public void ClearCache()
        {
            _cacheUser.Clear();
            _cache.Clear();
            _tokenUserCache.Clear();
        }

        public AuthenticateResult GetFailResult(string invalidAuthorizationHeader)
        {
            return AuthenticateResult.Fail(invalidAuthorizationHeader);
        }

        /// <summary>
        /// Returns null both for a null user and for an unblocked one, so callers must handle a
        /// missing user themselves.
        /// </summary>
        private AuthenticateResult GetBlockedUserResult(User user)
        {
            if (user == null || !user.IsAccessBlocked)
            {
                return null;
            }

            _logger.LogWarning("User access is blocked. UserId:{UserId}; Status:{Status}", user.Id, user.Status);
            return GetFailResult($"User access is blocked. UserId:{user.Id}; Status:{user.Status}");
        }

        /// <summary>
        /// A request without the module header, or whose path contains "/api/v1/settings" anywhere
        /// (case-sensitive), is always allowed. A header that does not parse as a Modules value is
        /// denied. Otherwise the module must be in the user's access list.
        /// </summary>
        public bool CanAccessByModule(long userId, HttpRequest httpRequest)
        {
            if (!httpRequest.Headers.ContainsKey(TokenResponseExtension.NameModuleHeader) ||
                httpRequest.Path.Value.Contains("/api/v1/settings"))
            {
                return true;
            }

            // Enum.TryParse also accepts numeric strings. Such a value still has to appear in the
            // user's access list to pass.
            if (!Enum.TryParse(httpRequest.Headers[TokenResponseExtension.NameModuleHeader],
                out Storage.Server.Contracts.Chat.V2.Contacts.Modules module))
            {
                return false;
            }

            bool result = _moduleAccessService.GetUserAccess(userId).Any(x => x == module);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Check module success: {UserId}, {Modules}, {IsSuccess}", userId, module,
                    result);
            }

            return result;
        }

        private static AuthTokenEntity GetAuthTokenEntity(string value) => value.GetAuthTokenEntity();

        /// <summary>
        /// Returns the device uid from the cookie when one is present. Otherwise it generates a new
        /// Guid and writes it as the device cookie. The returned value is the one now held by the
        /// client.
        /// </summary>
        public string CheckDevice(HttpRequest httpRequest, HttpResponse response)
        {
            ArgumentNullException.ThrowIfNull(httpRequest);
            string deviceUid = Guid.NewGuid().ToString();
            if (httpRequest.Cookies.TryGetValue(
                    TokenResponseExtension.NameDeviceUidCookie,
                    out var deviceUidFromCookie))
            {
                // This one fixed cookie value is not reused: a freshly generated uid replaces it
                // and is written back.
                if (deviceUidFromCookie == "147e7ba0-fa13-32c6-c2cc-dcb5c96f618b70a24ec1")
                {
                    AddDeviceUid(deviceUid, response);
                }
                else
                {
                    deviceUid = deviceUidFromCookie;
                }
            }
            else
            {
                AddDeviceUid(deviceUid, response);
            }

            return deviceUid;
        }

        /// <summary>
        /// Expires any existing device cookie, then appends the new uid with a two-year expiry. The
        /// expired empty cookie is written before the new one, so the new value is the last one
        /// set.
        /// </summary>
        public void AddDeviceUid(string uid, HttpResponse response)
        {
            ArgumentNullException.ThrowIfNull(response);

            string domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
                TokenResponseExtension.DefaultDomain);
            // The leading dot scopes the cookie to the configured domain and its subdomains.
            domain = "." + domain;
            CookieOptions option = new CookieOptions
                                       {
                                           Domain = domain,
                                           Expires = new DateTimeOffset(DateTime.UtcNow.AddDays(-1), new TimeSpan(0))
                                       };


            response.Cookies.Delete(TokenResponseExtension.NameDeviceUidCookie);
            response.Cookies.Append(TokenResponseExtension.NameDeviceUidCookie, string.Empty, option);
            option = new CookieOptions
                         {
                             Domain = domain,
                             Expires = new DateTimeOffset(DateTime.UtcNow.AddYears(2), new TimeSpan(0))
                         };

            response.Cookies.Append(TokenResponseExtension.NameDeviceUidCookie, uid, option);
        }

        /// <summary>
        /// Expires only the listed auth and session cookies, with SameSite=None and no domain. The
        /// device uid cookie is kept and any other cookie is left untouched.
        /// </summary>
        public void DeleteAllCookie(HttpRequest request, HttpResponse response)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(response);
            foreach (KeyValuePair<string, string> cookie in request.Cookies)
            {
                if (cookie.Key == TokenResponseExtension.NameDeviceUidCookie)
                {
                    continue;
                }

                if (cookie.Key == TokenResponseExtension.NameAuthHeader ||
                    cookie.Key == TokenResponseExtension.UiNameAuthCookie ||
                    cookie.Key == TokenResponseExtension.CsNameAuthCookie ||
                    cookie.Key == TokenResponseExtension.MySchoolToken ||
                    cookie.Key == TokenResponseExtension.OAuthAccessToken || 
                    cookie.Key == TokenResponseExtension.MySession)
                {
                    CookieOptions option = new CookieOptions
                                               {
                                                   Expires = new DateTimeOffset(DateTime.UtcNow.AddDays(-1), new TimeSpan(0)),
                                                   SameSite = SameSiteMode.None
                                               };

                    response.Cookies.Delete(cookie.Key);
                    response.Cookies.Append(cookie.Key, string.Empty, option);
                }
            }
        }

        /// <summary>
        /// Validates the Bearer token through the OAuth server service. It rejects tokens issued to
        /// a client application, loads the user from cache or repository, runs the blocked, module
        /// and IP checks, and then succeeds.
        /// </summary>
        public bool AuthenticateByBearerHeader(HttpRequest httpRequest,
            string token,
            out AuthenticateResult authenticateResult,
            string ip,
            AuthenticationScheme scheme)
        {
            if (!_oAuth20ServerService.ValidateToken(token, out Payload payload, out string error, out AccessToken at))
            {
                authenticateResult = GetFailResult(error);
                return false;
            }

            // Токен, выпущенный для приложения (с непустым client_id), доступа к API не даёт.
            if (!string.IsNullOrEmpty(payload?.ClientId))
            {
                authenticateResult = GetFailResult(RestrictedClientTokenMessage);
                return false;
            }

            // The user-by-id cache is read directly here, mirroring GetUser.
            User user = _cacheUser[payload.UserId];
            if (user == null)
            {
                user = _userRepository.Get(payload.UserId);
                _cacheUser.SetValue(payload.UserId, user, KerberosCacheMaxSeconds);
            }

            if (user == null)
            {
                authenticateResult = GetFailResult("Invalid Authorization Header");
                return false;
            }

            AuthenticateResult result = GetBlockedUserResult(user);
            if (result != null)
            {
                authenticateResult = result;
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

            AuthenticationTicket ticket = new AuthenticationTicket(new LocalClaimsPrincipal(
                new UserIdentity(at, user, _deviceRepository,
                    httpRequest.GetApiContext())), scheme.Name);
            // Bearer tickets go in under the raw token for a fixed 45 seconds, with no
            // session-based TTL. The token-user cache is not written on this path.
            _cache.SetValue(token, ticket, _ticketCacheSecconds);
            RecordConnectionProtocol(httpRequest, at);
            authenticateResult = AuthenticateResult.Success(ticket);

            return true;
        }

        /// <summary>
        /// Builds a ticket from an identity that is already resolved and caches it under the raw
        /// token with the session-based TTL. A blank token returns null, which the header path
        /// turns into a failure.
        /// </summary>
        public AuthenticateResult GetAuthenticateResult(string token, UserIdentity userIdentity,
            AuthenticationScheme scheme)
        {
            ArgumentNullException.ThrowIfNull(userIdentity);
            ArgumentNullException.ThrowIfNull(scheme);
            if (!string.IsNullOrWhiteSpace(token))
            {
                AuthenticationTicket ticket = new AuthenticationTicket(new LocalClaimsPrincipal(userIdentity),
                    scheme.Name);

                int ttl = GetSessionCacheSeconds(userIdentity.AccessToken);
                if (ttl > 0)
                {
                    _cache.SetValue(token, ticket, ttl);
                    _tokenUserCache.SetValue(token, userIdentity.User, ttl * 2);
                }

                return AuthenticateResult.Success(ticket);
            }

            return null;
        }

        // Федеративное предъявление токена (XFH): чужой пользователь авторизуется Bearer-токеном своего
        // домашнего сервера. Локальная реплика ищется по глобальному Uid, токен сверяется с известными серверами
        // федерации; результат на короткое время кэшируется. Возвращает true, если XFH был и токен обработан.
        private bool TryFederationAuth(HttpContext context,
            string ip,
            AuthenticationScheme scheme,
            string token,
            out AuthenticateResult result)
        {
            // Returning false with a null result tells the caller to continue with non-federated
            // handling.
            result = null;
            HttpRequest request = context.Request;

            // Учитываем только XFH на конкретный сервер.
            string home = request.Headers["X-Federation-Home"].ToString();
            // A missing header, or one that is not a Guid, is treated as absent.
            if (string.IsNullOrEmpty(home) || !Guid.TryParse(home, out Guid homeUid))
            {
                return false;
            }

            // Once the header holds a valid Guid, every outcome returns true, including
            // exceptions. The local token paths are then never tried for this request.
            try
            {
                // Reuse requires both the ticket and the user under the raw token, and an active
                // session.
                AuthenticationTicket cachedTicket = _cache[token];
                User cachedFederationUser = _tokenUserCache[token];
                if (cachedTicket != null && cachedFederationUser != null &&
                    !IsCachedSessionTokenExpired(((cachedTicket.Principal as LocalClaimsPrincipal)?.CurrentIdentity as UserIdentity)?.AccessToken))
                {
                    AuthenticateResult cachedBlockedResult = GetBlockedUserResult(cachedFederationUser);
                    if (cachedBlockedResult != null)
                    {
                        result = cachedBlockedResult;
                        return true;
                    }

                    if (!CanAccessByModule(cachedFederationUser.Id, request))
                    {
                        result = AuthenticateResult.Fail("user has not access to module ");
                        return true;
                    }

                    if (!_ipFilterService.CheckIp(cachedFederationUser, ip))
                    {
                        _logger.LogError("IP blocked IP: {Ip} User: {UserId}", ip, cachedFederationUser.Id);
                        result = GetFailResult($"Blocked IP: {ip} User: {cachedFederationUser.Id}");
                        return true;
                    }

                    context.Items["User"] = cachedFederationUser;
                    result = AuthenticateResult.Success(cachedTicket);
                    return true;
                }

                // Services are resolved from the request scope. If any one is missing, federation
                // is skipped and normal handling continues.
                IFederationServerRepository repository = context.RequestServices.GetService<IFederationServerRepository>();
                IFederationSnapshotRepository snapshot = context.RequestServices.GetService<IFederationSnapshotRepository>();
                IFederationSsoService sso = context.RequestServices.GetService<IFederationSsoService>();
                if (repository == null || snapshot == null || sso == null)
                {
                    return false;
                }

                // Кандидаты: сначала сервер из метки, затем остальные известные пиры; проверяются по очереди.
                var candidates = new List<FederationServerEntity>();
                // Each repository and remote call is awaited synchronously with
                // GetAwaiter().GetResult(), blocking the request thread until it completes.
                FederationServerEntity homeServer = repository.GetByUidAsync(homeUid).GetAwaiter().GetResult();
                // The home server is added whatever its State; peers added below must not be
                // Disabled. A server that is this instance (IsSelf) or has no endpoint is never
                // asked.
                if (homeServer != null && !homeServer.IsSelf && !string.IsNullOrEmpty(homeServer.Endpoint))
                {
                    candidates.Add(homeServer);
                }

                // Comparing ids keeps the home server from being added a second time from the full
                // list.
                foreach (FederationServerEntity peer in repository.GetAllAsync().GetAwaiter().GetResult())
                {
                    if (!peer.IsSelf && peer.State != FederationServerState.Disabled && !string.IsNullOrEmpty(peer.Endpoint)
                        && candidates.All(c => c.Id != peer.Id))
                    {
                        candidates.Add(peer);
                    }
                }

                FederationUserInfoDto remote = null;
                FederationServerEntity answered = null;
                // Candidates are asked in order, and the first one returning a non-empty Uid wins.
                // For example, if the home server does not confirm the token but the second peer
                // does, answered is that peer and the remaining peers are not asked.
                foreach (FederationServerEntity candidate in candidates)
                {
                    FederationUserInfoDto info = sso.GetUserInfoAsync(candidate, token).GetAwaiter().GetResult();
                    if (info != null && info.Uid != Guid.Empty)
                    {
                        remote = info;
                        answered = candidate;
                        break;
                    }

                    _logger.LogInformation("Federation auth: пир {Server} ({Uid}) не подтвердил токен", candidate.Name,
                        candidate.Uid);
                }

                if (remote == null || remote.Uid == Guid.Empty)
                {
                    _logger.LogWarning("Federation auth: токен не подтверждён ни одним пиром (маркер {HomeUid}, кандидатов {Count})",
                        homeUid, candidates.Count);
                    result = GetFailResult("Federation token introspection failed");
                    return true;
                }

                // The replica must exist, and its snapshot's home server must be the very peer
                // that confirmed the token. A token confirmed by any other server is rejected.
                long? localUserId = snapshot.GetLocalUserIdByUidAsync(remote.Uid).GetAwaiter().GetResult();
                if (localUserId is null
                    || snapshot.GetUserSnapshotByLocalIdAsync(localUserId.Value).GetAwaiter().GetResult()?.HomeServerId != answered.Id)
                {
                    _logger.LogWarning("Federation auth: токен подтверждён на {Server}, но локальной реплики для Uid {Uid} нет",
                        answered?.Name, remote.Uid);
                    result = GetFailResult("Federation user has no local replica");
                    return true;
                }

                _logger.LogInformation("Federation auth: пользователь {UserId} (Uid {Uid}) поднят по федерации с {Server}",
                    localUserId.Value, remote.Uid, answered?.Name);

                // Synthetic OAuth2 access token for the replica, valid for 60 seconds, matching
                // the ticket's cache lifetime below.
                var accessToken = new AccessToken
                {
                    UserId = localUserId.Value,
                    Source = AccessTokenSource.OAuth2,
                    Status = AccessTokenStatus.Active,
                    Token = token,
                    ExpiredAt = DateTime.UtcNow.AddSeconds(TokenExpirationReserveSeconds),
                    ApplicationName = "Federation"
                };

                // Goes through GetUser, so the replica user is cached by id for 600 seconds.
                User user = GetUser(accessToken);
                if (user == null)
                {
                    result = GetFailResult("Federation local replica user not found");
                    return true;
                }

                AuthenticateResult userBlockedResult = GetBlockedUserResult(user);
                if (userBlockedResult != null)
                {
                    result = userBlockedResult;
                    return true;
                }

                if (!CanAccessByModule(user.Id, request))
                {
                    result = AuthenticateResult.Fail("user has not access to module ");
                    return true;
                }

                if (!_ipFilterService.CheckIp(user, ip))
                {
                    _logger.LogError("IP blocked IP: {Ip} User: {UserId}", ip, user.Id);
                    result = GetFailResult($"Blocked IP: {ip} User: {user.Id}");
                    return true;
                }

                context.Items["User"] = user;
                AuthenticationTicket ticket = new(
                    new LocalClaimsPrincipal(new UserIdentity(accessToken, user, _deviceRepository,
                        request.GetApiContext())), scheme.Name);

                // Ticket and user are cached for 60 seconds, so confirmation by a remote peer is
                // needed at most once a minute per token.
                _cache.SetValue(token, ticket, TokenExpirationReserveSeconds);
                _tokenUserCache.SetValue(token, user, TokenExpirationReserveSeconds);
                RecordConnectionProtocol(request, accessToken);
                result = AuthenticateResult.Success(ticket);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Federation introspection error");
                result = GetFailResult("Federation introspection error");
                return true;
            }
        }

        /// <summary>
        /// Lets the header core report whether a Basic/Kerberos entity came from cache, which cache
        /// it was, and its key. The outer GetAuthenticateResult needs this to decide on one retry.
        /// </summary>
        private sealed class HeaderAuthAttempt
        {
            public string CacheKey { get; set; }

            public bool FromCache { get; set; }

            public bool IsKerberos { get; set; }
        }

        /// <summary>
        /// A missing token counts as expired. Tokens not managed as sessions never expire through
        /// this check. For session tokens, the connection repository decides whether the connection
        /// is active now, given the refreshed expiration time.
        /// </summary>
        private bool IsCachedSessionTokenExpired(AccessToken token)
        {
            if (token == null)
            {
                return true;
            }

            if (!token.CanManageAsSession)
            {
                return false;
            }

            DateTime utcNow = DateTime.UtcNow;
            return !_connectionRepository.IsConnectionTokenActive(
                token,
                utcNow,
                AccessTokenValidity.GetRefreshedExpiration(utcNow));
        }

        /// <summary>
        /// Works out the DAV protocol from the controller of the matched endpoint. It writes that
        /// protocol to the connection record once per token, and ignores tokens without a positive
        /// Id.
        /// </summary>
        private void RecordConnectionProtocol(HttpRequest request, AccessToken token)
        {
            if (token == null || token.Id <= 0)
            {
                return;
            }

            ControllerActionDescriptor controller = request.HttpContext.GetEndpoint()?
                .Metadata.GetMetadata<ControllerActionDescriptor>();
            // CalDav and CardDav requests to ".well-known" discovery paths stay Unknown and are
            // not recorded.
            ConnectionProtocol protocol = ConnectionProtocol.Unknown;
            if (controller?.ControllerTypeInfo.AsType() == typeof(WebDavController))
            {
                protocol = ConnectionProtocol.WebDav;
            }
            else if (controller?.ControllerTypeInfo.AsType() == typeof(Storage.Server.Controllers.Controllers.Calendars.CalDavController) &&
                     !(request.Path.Value ?? string.Empty).Contains(".well-known", StringComparison.OrdinalIgnoreCase))
            {
                protocol = ConnectionProtocol.CalDav;
            }
            else if (controller?.ControllerTypeInfo.AsType() == typeof(CardDavController) &&
                     !(request.Path.Value ?? string.Empty).Contains(".well-known", StringComparison.OrdinalIgnoreCase))
            {
                protocol = ConnectionProtocol.CardDav;
            }

            // Protocols is combined bitwise. Example: with WebDav and CalDav already set, a CalDav
            // request returns here without a write.
            if (protocol == ConnectionProtocol.Unknown || (token.Protocols & protocol) == protocol)
            {
                return;
            }

            try
            {
                _connectionRepository.AddConnectionProtocol(token.Id, protocol);
                // The in-memory flag is set only after a successful write. Requests reusing the
                // same cached token object then skip the repository, while a failed write is
                // retried on the next request.
                token.Protocols |= protocol;
            }
            catch (Exception ex)
            {
                // A failure to store the protocol is logged and never fails authentication.
                _logger.LogWarning(ex, "Не удалось сохранить протокол подключения {TokenId}", token.Id);
            }
        }

        /// <summary>
        /// Ticket lifetime is the smaller of 45 seconds and the time until the earlier of session
        /// end and token expiry. Example: the session ends in 20.7 seconds and the token in 300,
        /// which gives floor(20.7) = 20. A past deadline gives 0. Without a session end, the TTL is
        /// 45.
        /// </summary>
        private static int GetSessionCacheSeconds(AccessToken token)
        {
            if (token == null || token.SessionAbsoluteExpiresAt == null)
            {
                return _ticketCacheSecconds;
            }

            DateTime validUntil = token.SessionAbsoluteExpiresAt.Value < token.ExpiredAt
                ? token.SessionAbsoluteExpiresAt.Value
                : token.ExpiredAt;
            return Math.Max(0, Math.Min(_ticketCacheSecconds, (int)Math.Floor((validUntil - DateTime.UtcNow).TotalSeconds)));
        }

        /// <summary>
        /// Runs the header pipeline once. If it fails after using a cached Basic/Kerberos entity,
        /// it evicts that entity and runs again with a fresh attempt record, so there is at most
        /// one retry.
        /// </summary>
        public AuthenticateResult GetAuthenticateResult(HttpContext context,
            string ip,
            string uid,
            AuthenticationScheme scheme)
        {
            var attempt = new HeaderAuthAttempt();
            AuthenticateResult result = GetAuthenticateResultCore(context, ip, uid, scheme, attempt);
            // Success is returned as-is, and so is a failure that did not come from a cached
            // Basic/Kerberos entity.
            if (result?.Succeeded == true ||
                !attempt.FromCache ||
                attempt.CacheKey is null)
            {
                return result;
            }

            // Закэшированная Basic/Kerberos-запись могла отстать от данных токена в БД; перепроверяем в БД.
            if (attempt.IsKerberos)
            {
                _cacheKerberos.Delete(attempt.CacheKey);
            }
            else
            {
                _cacheBasicAuth.Delete(attempt.CacheKey);
            }

            // The new HeaderAuthAttempt has FromCache false, so this second result is never
            // retried.
            return GetAuthenticateResultCore(context, ip, uid, scheme, new HeaderAuthAttempt());
        }

        /// <summary>
        /// Normalises the Authorization header and maps Basic and Negotiate to a local auth token.
        /// It then tries, in order: federation, the cookie-style path for long tokens, the
        /// raw-token ticket cache, and a full local login with the usual checks.
        /// </summary>
        private AuthenticateResult GetAuthenticateResultCore(HttpContext context,
            string ip,
            string uid,
            AuthenticationScheme scheme,
            HeaderAuthAttempt attempt)
        {
            ArgumentNullException.ThrowIfNull(context);
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;

            UserIdentity userIdentity = null;
            string value = string.Empty;
            // Generic failure, returned when the header is missing or anything in the pipeline
            // throws.
            string errorString = "Invalid Authorization Header";
            try
            {
                // The standard header name is tried first, then its lower-case variant.
                value = request.Headers[TokenResponseExtension.NameAuthHeader];
                value = value?.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    value = request.Headers[TokenResponseExtension.NameAuthHeaderLow];
                }

                if (string.IsNullOrEmpty(value))
                {
                    return GetFailResult(errorString);
                }

                // If Bearer validation fails, the stripped token is not rejected here. It falls
                // through to the federation, cookie and local-login paths.
                if (value.StartsWith("Bearer "))
                {
                    value = value.Replace("Bearer ", "").Trim();
                    if (AuthenticateByBearerHeader(request, value, out var result, ip, scheme))
                    {
                        return result;
                    }
                }
                else if (value.StartsWith("Basic "))
                {
                    // The request's API context is retagged as a Basic login before it is handed
                    // to the login service.
                    var apiContext = request.GetApiContext();
                    apiContext.TokenSource = AccessTokenSource.Basic;
                    AuthTokenEntity token = GetBasicAuth(value, uid, out bool fromCache, apiContext);
                    attempt.CacheKey = GetAuthHeaderCacheKey(value);
                    attempt.FromCache = fromCache;
                    if (token == null)
                    {
                        return GetFailResult("Invalid basic credentials");
                    }

                    // From here on, the token issued for the Basic credentials is treated like any
                    // other local token.
                    value = token.AuthToken;
                }
                else if (value.StartsWith("Negotiate "))
                {
                    AuthTokenEntity token = GetKerberosToken(value, uid, ip, out bool fromCache);
                    attempt.CacheKey = GetAuthHeaderCacheKey(value);
                    attempt.FromCache = fromCache;
                    attempt.IsKerberos = true;
                    string domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
                        TokenResponseExtension.DefaultDomain);
                    // The issued token is also sent as a cookie on the configured domain and its
                    // subdomains.
                    response.AddAuthCookie(token, "." + domain);
                    value = token.AuthToken;
                }

                // XFH (X-Federation-Home): токен чужого домашнего сервера — поднимаем локальную
                // реплику по глобальному Uid и сверяем токен с серверами федерации.
                if (TryFederationAuth(context, ip, scheme, value, out AuthenticateResult federationResult))
                {
                    // With a valid federation header, this result is final, whether success or
                    // failure.
                    return federationResult;
                }

                // Values longer than 50 characters are first tried as an encrypted cookie token.
                // If that fails, processing continues with the raw value.
                if (value.Length > 50)
                {
                    if (AuthByEncryptCookie(out var cookieResult, value, request, ip, response, scheme))
                    {
                        return cookieResult;
                    }
                }

                // Закэшированный билет используется, только если сессия токена ещё активна.
                AuthenticationTicket cacheTicket = _cache[value];
                // A cached ticket is used only together with its cached user; the Bearer path
                // writes just the ticket.
                User cachedUser = _tokenUserCache[value];
                if (cacheTicket != null && cachedUser != null &&
                    !IsCachedSessionTokenExpired(((cacheTicket.Principal as LocalClaimsPrincipal)?.CurrentIdentity as UserIdentity)?.AccessToken))
                {
                    AuthenticateResult cachedUserBlockedResult = GetBlockedUserResult(cachedUser);
                    if (cachedUserBlockedResult != null)
                    {
                        return cachedUserBlockedResult;
                    }

                    if (!CanAccessByModule(cachedUser.Id, request))
                    {
                        return AuthenticateResult.Fail("user has not access to module ");
                    }

                    if (!_ipFilterService.CheckIp(cachedUser, ip))
                    {
                        _logger.LogError("IP blocked IP: {Ip} User: {TokenUserId}", ip, cachedUser.Id);
                        return GetFailResult($"Blocked IP: {ip} User: {cachedUser.Id}");
                    }

                    // Downstream code reads the resolved user from HttpContext.Items["User"].
                    context.Items["User"] = cachedUser;
                    RecordConnectionProtocol(request, ((cacheTicket.Principal as LocalClaimsPrincipal)
                        ?.CurrentIdentity as UserIdentity)?.AccessToken);
                    return AuthenticateResult.Success(cacheTicket);
                }

                // Any exception from this point on, including from Login, ends in the catch block
                // with the generic header failure.
                AccessToken at = _authService.Login(value);
                // Токены приложений с источником OAuth доступа к API не дают.
                if (at.Source == AccessTokenSource.OAuth2 &&
                    !string.IsNullOrEmpty(_oAuth20ServerService.GetRestrictedClientId(value)))
                {
                    return GetFailResult(RestrictedClientTokenMessage);
                }

                User user = GetUser(at);

                if (user == null)
                {
                    return GetFailResult($"User not found UserId:{at?.UserId}");
                }

                AuthenticateResult userBlockedResult = GetBlockedUserResult(user);
                if (userBlockedResult != null)
                {
                    return userBlockedResult;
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
                context.Items["User"] = user;
                // Only the identity is built inside the try; the ticket is created and cached
                // after it.
                userIdentity = new UserIdentity(at, user, _deviceRepository, request.GetApiContext());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{ExMessage}", ex.Message);
                return GetFailResult(errorString);
            }

            // Runs only on the full-login path; the cached and cookie paths record the protocol
            // themselves.
            RecordConnectionProtocol(request, userIdentity?.AccessToken);
            // Caches both the ticket and the user under the raw token, so the cached branch above
            // serves the next request with this token.
            AuthenticateResult authenticateResult = GetAuthenticateResult(value, userIdentity, scheme);
            return authenticateResult ?? GetFailResult(errorString);
        }
    }
}
