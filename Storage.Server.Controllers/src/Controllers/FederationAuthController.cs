/*
 * Runs a two-step browser sign-in that hands authentication to a registered home server and then
 * gives the user this server's own auth cookie. Login looks up the home server, puts a random
 * nonce, the server's id and a local return path into short-lived cookies, and redirects to the
 * authorize URL the SSO service builds. Callback reads those cookies back, checks the returned
 * state against the nonce, and swaps the code for the home server's tokens. It then loads the user
 * info and maps it to a local replica that must come from that same home server. Finally it stores
 * the remote tokens, sets a local auth cookie, clears the flow cookies and redirects. Both steps
 * build the callback URI from the current request, so they must be served under the same scheme
 * and host.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Users;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// SSO для федерации (Pattern A). Шлюз (A) не аутентифицирует юзеров сам — он бросает
    /// браузер на OAuth к домашнему серверу (H) и, получив код, выдаёт ядро-компоненту токена A.
    /// </summary>
    [AllowAnonymous]
    [Route("api/federation/oauth")]
    public sealed class FederationAuthController : BaseController
    {
        /// <summary>
        /// These three cookies carry the flow state from Login to Callback. They are written with
        /// the same options and removed together by ClearFlowCookies.
        /// </summary>
        private const string NonceCookie = "fed_oauth_nonce";
        private const string HomeCookie = "fed_oauth_home";
        private const string ReturnCookie = "fed_oauth_return";

        private readonly IFederationServerRepository _serverRepository;
        private readonly IFederationSnapshotRepository _snapshotRepository;
        private readonly IFederationUserTokenRepository _tokenRepository;
        private readonly IFederationSsoService _ssoService;
        private readonly IUserService _userService;
        private readonly IDeviceManager _deviceManager;
        private readonly IAuthTokenService _authTokenService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<FederationAuthController> _logger;

        public FederationAuthController(
            IFederationServerRepository serverRepository,
            IFederationSnapshotRepository snapshotRepository,
            IFederationUserTokenRepository tokenRepository,
            IFederationSsoService ssoService,
            IUserService userService,
            IDeviceManager deviceManager,
            IAuthTokenService authTokenService,
            IMessageSettingsService messageSettingsService,
            IConfiguration configuration,
            ILogger<FederationAuthController> logger)
        {
            _serverRepository = serverRepository;
            _snapshotRepository = snapshotRepository;
            _tokenRepository = tokenRepository;
            _ssoService = ssoService;
            _userService = userService;
            _deviceManager = deviceManager;
            _authTokenService = authTokenService;
            _messageSettingsService = messageSettingsService;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>GET /api/federation/oauth/login?home={uid}&returnUrl=... — старт: редирект на auth домашнего сервера.</summary>
        [HttpGet]
        [Route("login")]
        public async Task<IActionResult> Login([FromQuery] Guid home, [FromQuery] string returnUrl, CancellationToken cancellationToken)
        {
            var server = await _serverRepository.GetByUidAsync(home, cancellationToken).ConfigureAwait(false);
            if (server == null || string.IsNullOrEmpty(server.Endpoint))
                return BadRequest("Unknown or misconfigured home server");

            // The "N" format gives 32 hex digits with no hyphens. The value goes out as the OAuth
            // state, and Callback compares it with this cookie.
            var nonce = Guid.NewGuid().ToString("N");
            var callback = BuildCallbackUri();

            // Lax lets the cookies ride along on the top-level GET redirect back from the home
            // server. The five-minute expiry bounds how long the user has to finish. Secure
            // follows the scheme of the current request.
            var cookieOptions = new CookieOptions
            {
                HttpOnly = true,
                Secure = Request.IsHttps,
                SameSite = SameSiteMode.Lax,
                Expires = DateTimeOffset.UtcNow.AddMinutes(5)
            };
            Response.Cookies.Append(NonceCookie, nonce, cookieOptions);
            Response.Cookies.Append(HomeCookie, home.ToString(), cookieOptions);
            // An empty or non-local return URL is stored as "/", so the final redirect stays on
            // this site. Callback checks the value again because the cookie comes back from the
            // browser.
            Response.Cookies.Append(ReturnCookie, string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl) ? "/" : returnUrl, cookieOptions);

            // The own server's Uid serves as the client id. It is null when no self record exists.
            var self = await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);
            var url = _ssoService.BuildAuthorizeUrl(server, callback, nonce, self?.Uid.ToString());
            return Redirect(url);
        }

        /// <summary>GET /api/federation/oauth/callback?code=&state= — возврат с H; обмен кода, поиск реплики, выдача куки.</summary>
        [HttpGet]
        [Route("callback")]
        public async Task<IActionResult> Callback([FromQuery] string code, [FromQuery] string state, CancellationToken cancellationToken)
        {
            // The state must match the nonce cookie exactly (ordinal comparison). A cookie that
            // has expired or was never set fails this check.
            var expectedNonce = Request.Cookies[NonceCookie];
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(expectedNonce)
                || !string.Equals(state, expectedNonce, StringComparison.Ordinal))
                return BadRequest("Invalid state");

            // The home server is taken from the cookie, not the query string. This ties the
            // callback to the server chosen in Login.
            if (!Guid.TryParse(Request.Cookies[HomeCookie], out var home))
                return BadRequest("Invalid home");
            var returnUrl = Request.Cookies[ReturnCookie];
            if (string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl)) returnUrl = "/";

            var server = await _serverRepository.GetByUidAsync(home, cancellationToken).ConfigureAwait(false);
            if (server == null) return BadRequest("Unknown home server");

            // Свой client_secret (если задан на собственной серверной записи), иначе глобальный Federation:OAuthClientSecret.
            var self = await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);
            // The per-server secret wins only when a self record exists and its secret is
            // non-empty. Otherwise the configuration value is used, which may itself be null.
            var clientSecret = self != null && !string.IsNullOrEmpty(self.OwnOAuthClientSecret)
                ? self.OwnOAuthClientSecret
                : _configuration["Federation:OAuthClientSecret"];
            var callback = BuildCallbackUri();

            // The callback URI and client id must be the same values sent in Login, or the home
            // server may reject the exchange.
            var token = await _ssoService.ExchangeCodeAsync(server, code, callback, self?.Uid.ToString(), clientSecret, cancellationToken).ConfigureAwait(false);
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
                return BadRequest("Token exchange failed");

            var info = await _ssoService.GetUserInfoAsync(server, token.AccessToken, cancellationToken).ConfigureAwait(false);
            // A Guid.Empty Uid counts as no identity.
            if (info == null || info.Uid == Guid.Empty)
                return BadRequest("Userinfo failed");

            // Провиженинг уже прошёл: находим локальную реплику по Uid; годится только реплика с этого домашнего сервера.
            var localUserId = await _snapshotRepository.GetLocalUserIdByUidAsync(info.Uid, cancellationToken).ConfigureAwait(false);
            // Sign-in is refused when no local id maps to the remote Uid, or when the replica's
            // home server differs from this one. A missing snapshot also fails, because a null
            // HomeServerId never equals server.Id.
            if (!localUserId.HasValue
                || (await _snapshotRepository.GetUserSnapshotByLocalIdAsync(localUserId.Value, cancellationToken).ConfigureAwait(false))?.HomeServerId != server.Id)
            {
                _logger.LogWarning("Federation SSO: нет локальной реплики для Uid {Uid} (сервер {Server})", info.Uid, server.Name);
                return NotFound("Replica not found");
            }
            // A single id is requested, and Find(_ => true) returns the first element, or null if
            // the list is empty.
            var user = _userService.GetByIds(new System.Collections.Generic.List<long> { localUserId.Value }, false).Find(_ => true);
            if (user == null) return NotFound("User not found");

            // Ядро-компонент ЭТОГО (A) сервера выдаёт токен пользователю.
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain, null);
            var foreignDeviceId = AddDeviceUid(domain);
            var device = _deviceManager.GetOrAddDevice(foreignDeviceId);
            // An unknown remote address becomes an empty string instead of null.
            var clientIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;

            // A non-positive lifetime falls back to 300 seconds. For example, 3600 gives now plus
            // one hour, while 0 or -1 gives now plus five minutes.
            await _tokenRepository.UpsertAsync(new FederationUserTokenEntity
            {
                UserId = localUserId.Value,
                ServerId = server.Id,
                AccessToken = token.AccessToken,
                RefreshToken = token.RefreshToken,
                ExpiresAt = DateTime.UtcNow.AddSeconds(token.ExpiresInSeconds > 0 ? token.ExpiresInSeconds : 300)
            }, cancellationToken).ConfigureAwait(false);

            // The local token is issued for the replica user on this server's device, tagged
            // "Federation".
            var userTokenDto = _authTokenService.GetAuthTokenEntity(user, device, clientIp, "Federation");
            Response.AddAuthCookie(userTokenDto, domain, true);
            // The flow cookies are cleared only on success. Every failure path above leaves them
            // to expire on their own.
            ClearFlowCookies();

            return Redirect(returnUrl);
        }

        private string BuildCallbackUri()
        {
            var scheme = Request.Scheme;
            var host = Request.Host.ToUriComponent();
            return $"{scheme}://{host}/api/federation/oauth/callback";
        }

        /// <summary>
        /// The cookies are deleted with default options.
        /// </summary>
        private void ClearFlowCookies()
        {
            Response.Cookies.Delete(NonceCookie);
            Response.Cookies.Delete(HomeCookie);
            Response.Cookies.Delete(ReturnCookie);
        }
    }
}
