/*
 * Serves the OpenID Connect endpoints: the discovery document, the signing key set, claims for a
 * bearer access token, and logout started by a client. Token checks, the issuer, keys and the
 * claim set come from OAuth20ServerService. The client registry supplies client records and the
 * stable per-user uid that is published as "sub". UserInfo reads the request's Authorization
 * header, checks the token, looks up the user and builds the claims. Logout checks the id_token
 * hint and the redirect before it touches the session. Logout then answers with an HTML redirect
 * page rather than an HTTP redirect.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Storage.Server.Common;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Services;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Impl.Auth;
using Storage.Server.Services.Users;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// OpenID Connect discovery, JWKS, UserInfo, and RP-initiated logout endpoints.
    /// </summary>
    [AllowAnonymous]
    public sealed class OidcController : BaseController
    {
        private readonly OAuth20ServerService _oAuth20ServerService;
        private readonly IClientsRepository _clientsRepository;
        private readonly IUserService _userService;
        private readonly IRoleService _roleService;
        private readonly ILocalAuthenticationServiceProxy _auth;
        private readonly IMessageSettingsService _messageSettingsService;


        public OidcController(
            OAuth20ServerService oAuth20ServerService,
            IClientsRepository clientsRepository,
            IUserService userService,
            IRoleService roleService,
            ILocalAuthenticationServiceProxy auth,
            IMessageSettingsService messageSettingsService)
        {
            _auth = auth;
            _messageSettingsService = messageSettingsService;
            _roleService = roleService;
            _oAuth20ServerService = oAuth20ServerService;
            _clientsRepository = clientsRepository;
            _userService = userService;
        }

        /// <summary>
        /// OpenID Connect Discovery document
        /// </summary>
        [HttpGet]
        [Route("api/.well-known/openid-configuration")]
        [Route(".well-known/openid-configuration")]
        public IActionResult Discovery()
        {
            // Every advertised endpoint is the issuer string joined directly to a fixed path, so
            // the issuer must not end with a slash or the URLs get a double slash.
            var issuer = _oAuth20ServerService.GetIssuer();

            return Ok(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = $"{issuer}/v1/OAuth20/authorize",
                ["token_endpoint"] = $"{issuer}/v2/OAuth20/token",
                ["userinfo_endpoint"] = $"{issuer}/v1/oidc/userinfo",
                ["end_session_endpoint"] = $"{issuer}/v1/oidc/logout",
                ["revocation_endpoint"] = $"{issuer}/v2/OAuth20/revoke",
                ["revocation_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "client_secret_basic", "none" },
                ["jwks_uri"] = $"{issuer}/v1/oidc/jwks",
                ["response_types_supported"] = new[] { "code" },
                ["response_modes_supported"] = new[] { "query" },
                ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { _oAuth20ServerService.GetSigningAlgorithm() },
                ["scopes_supported"] = OidcScopes.Supported,
                ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "client_secret_basic", "none" },
                ["claims_supported"] = new[] { "iss", "sub", "aud", "iat", "exp", "nonce", "name", "preferred_username", "email", "groups" },
                ["code_challenge_methods_supported"] = new[] { "S256" },
                ["prompt_values_supported"] = new[] { "none" }
            });
        }

        /// <summary>
        /// JSON Web Key Set
        /// </summary>
        [HttpGet]
        [Route("api/v1/oidc/jwks")]
        public IActionResult Jwks()
        {
            // Returns whatever key set the server service exposes; the discovery document points
            // clients here through jwks_uri.
            return Ok(_oAuth20ServerService.GetJwks());
        }

        /// <summary>
        /// Claims about the user represented by the access token
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("api/v1/oidc/userinfo")]
        public IActionResult UserInfo()
        {
            // The access token is read from the `Authorization: Bearer` header.
            var header = Request.Headers["Authorization"].ToString();

            // The prefix test ignores case, so "bearer abc" is accepted as well as "Bearer abc".
            if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return InvalidToken();
            }

            // Drops the seven characters of "Bearer " and trims the rest, so extra spaces before
            // the token do not break validation.
            var token = header.Substring("Bearer ".Length).Trim();

            // Only tokens whose payload type is exactly "access" are accepted, which keeps id or
            // refresh tokens from being used to read claims.
            if (!_oAuth20ServerService.ValidateToken(token, out var payload, out _)
                || payload == null
                || !string.Equals(payload.Type, "access", StringComparison.Ordinal))
            {
                return InvalidToken();
            }

            var user = _userService.GetByIds(new List<long> { payload.UserId }, false).FirstOrDefault();

            // The uid lookup runs only for a found user; a missing user or a missing uid both end
            // in the same 401.
            var userUid = user != null ? _clientsRepository.GetOrCreateUserUid(user.Id) : null;

            if (user == null || userUid == null)
            {
                return InvalidToken();
            }

            // "sub" is set first, but any claim of the same name returned by GetUserClaims later
            // overwrites it through the indexer.
            var claims = new Dictionary<string, object>
            {
                ["sub"] = userUid.Value.ToString()
            };

            // OIDC scope drives which attribute groups we return.
            var scopes = string.IsNullOrWhiteSpace(payload.Scope) 
                ? null 
                : OidcScopes.Parse(payload.Scope);
            
            // A token with a blank scope gives null scopes, and null is treated as "everything",
            // so group names are included; with scopes present they are included only when
            // "groups" is among them.
            var groups = scopes == null || scopes.Contains("groups")
                ? OidcScopes.GroupNames(_roleService.GetByUser(user, false))
                : null;

            // Later keys win: each pair from the service replaces any earlier entry of the same
            // name.
            foreach (var kvp in _oAuth20ServerService.GetUserClaims(user, scopes, groups))
            {
                claims[kvp.Key] = kvp.Value;
            }

            return Ok(claims);
        }

        /// <summary>
        /// RP-initiated logout. Clears the current session and redirects to client
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("api/v1/oidc/logout")]
        public IActionResult Logout(
            string? id_token_hint,
            string? post_logout_redirect_uri,
            string? state)
        {
            // Both the hint and the client are checked before the session is touched, so a
            // rejected request never signs anyone out.
            if (!_oAuth20ServerService.TryReadIdTokenHint(id_token_hint, out var clientId, out var uidHint))
            {
                return BadRequest("Invalid id_token_hint");
            }

            var client = _clientsRepository.GetByClientId(clientId!);

            if (client == null)
            {
                return BadRequest("Unknown client");
            }

            Uri? redirectUri = null;

            if (!string.IsNullOrEmpty(post_logout_redirect_uri))
            {
                // The redirect must be an absolute http or https URI with no fragment, and it must
                // share scheme, host and port with one of the client's registered redirect URIs;
                // the path is not compared.
                if (!Uri.TryCreate(post_logout_redirect_uri, UriKind.Absolute, out redirectUri)
                    || (redirectUri.Scheme != Uri.UriSchemeHttps && redirectUri.Scheme != Uri.UriSchemeHttp)
                    || !string.IsNullOrEmpty(redirectUri.Fragment)
                    || !IsSameOriginAsRegistered(redirectUri, client.ValidRedirectUris()))
                {
                    return BadRequest("Wrong post_logout_redirect_uri");
                }
            }

            var currentUser = CurrentUser;

            if (currentUser != null)
            {
                // The hint's uid is compared as text, ignoring case, with the signed-in user's
                // uid; a hint for another user leaves the current session in place but still
                // redirects.
                var currentUid = _clientsRepository.GetOrCreateUserUid(currentUser.Id);

                // Destroy the local session only when the id_token was
                // issued for the currently signed-in user.
                if (currentUid.HasValue
                    && string.Equals(currentUid.Value.ToString(), uidHint, StringComparison.OrdinalIgnoreCase))
                {
                    _auth.Logout(currentUser);
                }
            }

            string redirectUrl;

            if (redirectUri != null)
            {
                // The state is appended to the caller's original string, using "&" when the URI
                // already has a query, so "…/done?x=1" with state "a b" becomes
                // "…/done?x=1&state=a%20b".
                var separator = string.IsNullOrEmpty(redirectUri.Query) ? "?" : "&";
                redirectUrl = string.IsNullOrEmpty(state)
                    ? post_logout_redirect_uri!
                    : post_logout_redirect_uri + separator + "state=" + Uri.EscapeDataString(state);
            }
            else
            {
                // Without a post_logout_redirect_uri the browser is sent to the configured site
                // URL instead.
                redirectUrl = _messageSettingsService.GetDefault(
                    MessageKeys.SiteUrl,
                    MessageKeys.SiteUrlDefault);
            }

            // The redirect is delivered as a 200 HTML page built by RedirectHelper, not as a 3xx
            // response.
            return new ContentResult
            {
                Content = RedirectHelper.BuildRedirectHtml(redirectUrl),
                ContentType = "text/html",
                StatusCode = 200
            };
        }

        /// <summary>
        /// A null registered list counts as empty, so it returns false. Entries that are not
        /// absolute URIs are skipped. Ports are compared after Uri resolves defaults, so https with
        /// no port matches an explicit :443.
        /// </summary>
        private static bool IsSameOriginAsRegistered(Uri uri, ICollection<string>? registeredUris)
        {
            return (registeredUris ?? Array.Empty<string>()).Any(registered =>
                Uri.TryCreate(registered, UriKind.Absolute, out var reg)
                && string.Equals(reg.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(reg.Host, uri.Host, StringComparison.OrdinalIgnoreCase)
                && reg.Port == uri.Port);
        }

        /// <summary>
        /// Every UserInfo failure goes through here, so a caller gets the same 401 with an
        /// invalid_token challenge whichever check failed.
        /// </summary>
        private IActionResult InvalidToken()
        {
            Response.Headers["WWW-Authenticate"] = "Bearer error=\"invalid_token\"";
            return Unauthorized();
        }
    }
}
