/*
 * Runs the sign-in flow through an external authorization service and acts as an OAuth 2.0 and
 * OpenID Connect authorization endpoint for registered clients, under api/v1/OAuth20. GetCode
 * sends the browser to the service, which comes back to AcceptCode. There, a passed authToken or
 * an exchanged code becomes auth cookies and a redirect, while LoginByToken authenticates from a
 * cookie and answers with JSON. Authorize checks the client, its redirect URI, PKCE, scopes, the
 * signed-in user and role limits, then stores an authorization code with everything given for it.
 * Every redirect is an HTML page from RedirectHelper.BuildRedirectHtml sent with status 200. In
 * Authorize, scope, login and role failures go to the client's callback as OAuth error parameters.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Storage.Server.Common;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.OAuth;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Services;
using Storage.Server.Services.Auth.Etd;
using Storage.Server.Services.Impl.Auth;

namespace Storage.Server.Controllers.Controllers;

[Route("api/v1/OAuth20")]
[ApiController]
public class OAuth20Controller : BaseControllerV2
{
    private readonly IAuth20Service _service;
    private readonly ILogger _logger;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IUserAuthActivityService _userAuthActivityService;
    private readonly IClientsRepository _clientsRepository;
    private readonly OAuth20ServerService _oAuth20ServerService;
    /// <summary>
    /// Used only by IsInAnyRole to load the user's roles and their parents.
    /// </summary>
    private readonly IRoleService _roleService;
    
    public OAuth20Controller(IAuth20Service service, ILogger<OAuth20Controller> logger, IMessageSettingsService messageSettingsService, IUserAuthActivityService userAuthActivityService, IClientsRepository clientsRepository, OAuth20ServerService oAuth20ServerService, IRoleService roleService)
    {
        _roleService = roleService;
        _service = service;
        _logger = logger;
        _messageSettingsService = messageSettingsService;
        _userAuthActivityService = userAuthActivityService;
        _clientsRepository = clientsRepository;
        _oAuth20ServerService = oAuth20ServerService;
    }
    
    [HttpGet]
    [Route("Code")]
    public IActionResult GetCode(string type = "disk")
    {
        // The cookie domain comes from the KeyDomain setting and defaults to DefaultDomain. The
        // same domain is given to AddDeviceUid and to the service-type cookie.
        var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
            TokenResponseExtension.DefaultDomain);
        
        var deviceUid = AddDeviceUid(domain);
        // A missing Referer leaves referer empty, and the ! operator adds no runtime check.
        Request.Headers.TryGetValue("Referer", out var referer);
        var redirectUri = _service.GetRequestUrl(referer!, deviceUid);
        
        // The service-type cookie lasts five minutes. An empty type sets none, and an omitted one
        // is "disk".
        if (!string.IsNullOrEmpty(type))
            Response.AddCookie(TokenResponseExtension.AuthServiceType, type, DateTime.UtcNow.AddMinutes(5), 
                requestDomain: domain, http: true);
        
        // BuildRedirectHtml HTML-encodes the URL for the meta refresh and the link, and
        // JavaScript-encodes it for the script. A null URL becomes "/".
        var jsRedirect = RedirectHelper.BuildRedirectHtml(redirectUri);

        return new ContentResult
        {
            Content = jsRedirect,
            ContentType = "text/html",
            StatusCode = 200
        };
    }
    
    [HttpGet]
    [Route("LoginByToken")]
    public IActionResult LoginByToken()
    {
        var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
            TokenResponseExtension.DefaultDomain);
        // OAuthAccessToken wins, and MySchoolToken is read only when it is absent.
        var token = Request.Cookies[TokenResponseExtension.OAuthAccessToken] 
                    ?? Request.Cookies[TokenResponseExtension.MySchoolToken];
        var deviceUid = AddDeviceUid(domain);
        
        if (!string.IsNullOrEmpty(token))
        {
            try
            {
                // Auth gets the same device uid that AddDeviceUid returned above.
                var authResult = _service.Auth(deviceUid, token, HttpContext.Request.GetApiContext());
                
                if (authResult?.Token != null)
                {
                    authResult.Token.User = null; // нет информации о юзере в токене
                
                    var jwtToken = Response.AddAuthCookie(authResult.Token, domain);
                
                    // token is the value AddAuthCookie returned, while oauthToken carries the
                    // service's own auth token.
                    return Ok(new {token = jwtToken, oauthToken = authResult.Token.AuthToken, 
                        authResult.Token.ExpiredAt, authResult.Domain});
                }
                
                return BadRequest("Invalid token");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{ExMessage}", ex.Message);
                // Every exception, whether from Auth or from the cookie step, becomes a 400
                // carrying its message.
                return BadRequest("Cookie not found: " + ex.Message);
            }
        }

        return BadRequest("Cookie not found: " + TokenResponseExtension.OAuthAccessToken);
    }
    
    /// <summary>
    /// Writes the auth cookie and the redirect page into the same 200 response, so the browser gets
    /// the cookie before it moves to RedirectUrl.
    /// </summary>
    IActionResult MapToResult(OAuthAuthResponse result, string domain)
    {
        Response.AddAuthCookie(result.Token, domain);
        var jsRedirect = RedirectHelper.BuildRedirectHtml(result.RedirectUrl);
        
        return new ContentResult
        {
            Content = jsRedirect,
            ContentType = "text/html",
            StatusCode = 200
        };
    }
    
    [HttpGet]
    [Route("AcceptCode")]
    public IActionResult AcceptCode(string code, string session_state, string state, 
        string authToken, string type = null)
    {
        var apiContext = HttpContext.Request.GetApiContext();
        // The GUID fallback holds for this request only, and no device cookie is written here.
        var deviceUid = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie] ?? Guid.NewGuid().ToString();

        // With authToken present, the code exchange is skipped entirely, and code, state and
        // session_state are not read.
        if (!string.IsNullOrEmpty(authToken))
        {
            var result = _service.Auth(deviceUid, authToken, apiContext);
            if (result?.Token == null)
                return BadRequest("Invalid token");
            // Type must be set before Encrypt so the encrypted token carries it. The domain gets a
            // leading dot, e.g. "example.org" becomes ".example.org".
            result.Token.Type = type;
            var jwtToken = result.Token.Encrypt();
            Response.AddAuthCookieUi(result.Token, jwtToken, "." + result.Domain);
            
            // A missing RedirectUrl sends the browser to the site root.
            var jsRedirectResult = RedirectHelper.BuildRedirectHtml(result.RedirectUrl ?? "/");
        
            return new ContentResult
            {
                Content = jsRedirectResult,
                ContentType = "text/html",
                StatusCode = 200
            };
        }

        var mySchoolToken = Request.Cookies[TokenResponseExtension.MySchoolToken];
        // The MySchoolToken cookie, if present, goes into the code exchange together with the
        // device uid and state.
        var authResult = _service.GetAuthResult(code, deviceUid, mySchoolToken, state, apiContext);

        // Errors come back with status 200 and a JSON body {"Message":"..."}, not as a redirect.
        if (!string.IsNullOrEmpty(authResult.Error))
        {
            return new ContentResult
            {
                StatusCode = 200,
                Content = JsonConvert.SerializeObject(new { Message = authResult.Error })
            };
        }
        
        if (authResult.EtdAccessToken != null) //возможно нам не выдадут токен, потому что юзер ввел неправильные данные
        {
            // The cookie expires ExpiresIn seconds from now, e.g. 3600 gives one hour.
            Response.AddCookie(TokenResponseExtension.MySchoolToken, authResult.EtdAccessToken.AccessToken,
                DateTime.UtcNow.AddSeconds(authResult.EtdAccessToken.ExpiresIn),
                requestDomain: authResult.Domain, http: true);
        }
        
        // Past the error check, a token with a user is required. The sign-in is logged as
        // ExternalIdp with that user's id and login.
        _userAuthActivityService.UserAuthActivity(HttpContext, AuthActionType.ExternalIdp, authResult.Token.User.Id, authResult.Token.User.Login);

        return MapToResult(authResult, authResult.Domain);
    }

    /// <summary>
    /// AllowAnonymous lets users who are not signed in reach this action. A missing user is handled
    /// below, by a login redirect or an OAuth error.
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    [Route("authorize")]
    public IActionResult Authorize([FromQuery] string client_id, string redirect_uri, 
        string response_type, string scope, string state, string code_challenge = null, string code_challenge_method = null,
        string nonce = null, string prompt = null)
    {
        if (string.IsNullOrEmpty(client_id) || string.IsNullOrEmpty(redirect_uri))
        {
            return BadRequest("Empty client_id or redirect_uri");
        }

        var client = _clientsRepository.GetByClientId(client_id);
        if (client is null)
        {
            return BadRequest("Not found application by client_id");
        }

        if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out var callbackUri) 
            || (callbackUri.Scheme != Uri.UriSchemeHttps && callbackUri.Scheme != Uri.UriSchemeHttp)
            || !string.IsNullOrEmpty(callbackUri.Fragment))
        {
            return BadRequest("Wrong redirect_uri");
        }

        var isFederationClient = client.ClientType == AuthClientType.Federation;
        // Federation clients must use the fixed callback path, compared case-insensitively, and
        // must also match a registered URI, with no fallback when none are registered. Legacy
        // clients with none registered accept any URI, and other clients with none accept nothing.
        var isValidRedirectUri = isFederationClient
            ? string.Equals(callbackUri.AbsolutePath, "/api/federation/oauth/callback", StringComparison.OrdinalIgnoreCase)
              && IsRedirectUriValid(redirect_uri, client.ValidRedirectUris(), allowAnyWhenEmpty: false)
            : IsRedirectUriValid(redirect_uri, client.ValidRedirectUris(),
                allowAnyWhenEmpty: client.ClientType == AuthClientType.Legacy);

        if (!isValidRedirectUri)
        {
            return BadRequest("Wrong redirect_uri");
        }

        // A supplied challenge must pass IsValidChallenge together with its method.
        var hasPkce = !string.IsNullOrEmpty(code_challenge);
        if (hasPkce && !OAuthClientSecurity.IsValidChallenge(code_challenge, code_challenge_method))
        {
            return BadRequest("Wrong code_challenge or code_challenge_method (only S256 is supported)");
        }

        // Without a challenge, clients that require PKCE and every Public client are refused.
        if (!hasPkce && (client.RequirePkce || client.ClientType == AuthClientType.Public))
        {
            return BadRequest("code_challenge is required");
        }

        // Only the requested scopes that OidcScopes.Grant allows against the client's
        // AllowedScopes count. When openid remains, response_type must be exactly "code"
        // (case-sensitive), or the error goes to the callback.
        var grantedScopes = OidcScopes.Grant(OidcScopes.Parse(scope), client.AllowedScopes);
        if (grantedScopes.Contains("openid") && !string.Equals(response_type, "code", StringComparison.Ordinal))
        {
            return RedirectWithError(callbackUri, "unsupported_response_type", state);
        }

        if (CurrentUser is null)
        {
            // prompt is split with the scope parser. "none" sends login_required back to the
            // callback instead of showing a login page.
            var requested = OidcScopes.Parse(prompt);
            return requested.Contains("none")
                ? RedirectWithError(callbackUri, "login_required", state)
                : RedirectToLogin(isFederationClient);
        }

        // An empty role list places no restriction. Otherwise the user needs one of the roles,
        // either directly or through a parent role.
        var allowedRoleIds = client.AllowedRoleIds();
        if (allowedRoleIds.Count > 0 && !IsInAnyRole(CurrentUser, allowedRoleIds))
        {
            return RedirectWithError(callbackUri, "access_denied", state);
        }

        // The code record keeps the exact redirect_uri, the PKCE values and the nonce given here.
        // PKCE fields stay null when no challenge was sent.
        var code = _oAuth20ServerService.GetAuthorizationCode(client_id);

        // Scope: when the client has no AllowedScopes, the raw scope string is stored as given, or
        // null when blank. Otherwise the granted scopes are joined.
        _clientsRepository.SaveCode(new AuthorizationCode
        {
            Code = code,
            ClientId = client_id,
            UserId = CurrentUser.Id,
            RedirectUri = redirect_uri,
            CodeChallenge = hasPkce ? code_challenge : null,
            CodeChallengeMethod = hasPkce ? code_challenge_method : null,
            Scope = string.IsNullOrWhiteSpace(client.AllowedScopes)
                ? (string.IsNullOrWhiteSpace(scope) ? null : scope)
                : OidcScopes.Join(grantedScopes),
            Nonce = string.IsNullOrEmpty(nonce) ? null : nonce,
        });

        var separator = string.IsNullOrEmpty(callbackUri.Query) ? "?" : "&";
        var redirectUrl = $"{redirect_uri}{separator}code={Uri.EscapeDataString(code ?? string.Empty)}" +
                          $"&state={Uri.EscapeDataString(state ?? string.Empty)}";

        var jsRedirect = RedirectHelper.BuildRedirectHtml(redirectUrl);
        return new ContentResult
        {
            Content = jsRedirect,
            ContentType = "text/html",
            StatusCode = 200
        };
    }

    /// <summary>
    /// Walks breadth-first from the user's direct roles up through their parents and returns true
    /// at the first role id found in roleIds. A null role list counts as empty. Depth 0 covers the
    /// direct roles, so up to 15 ancestor levels are checked. E.g. the user has role 5 with parent
    /// 2 and roleIds is {2}: depth 0 checks 5 and queues 2, then depth 1 loads 2 and matches.
    /// </summary>
    private bool IsInAnyRole(User user, ICollection<long> roleIds)
    {
        var visited = new HashSet<long>();
        var frontier = (_roleService.GetByUser(user, false) ?? Enumerable.Empty<Role>()).ToList();

        for (var depth = 0; depth < 16 && frontier.Count > 0; depth++)
        {
            var parentIds = new List<long>();
            foreach (var role in frontier)
            {
                // A role already seen is skipped. This ends cycles in the parent chain and drops a
                // parent queued twice by sibling roles.
                if (!visited.Add(role.Id))
                    continue;

                if (roleIds.Contains(role.Id))
                    return true;

                if (role.ParentId.HasValue && !visited.Contains(role.ParentId.Value))
                    parentIds.Add(role.ParentId.Value);
            }

            // When no unvisited parents remain, the walk stops before the depth limit.
            if (parentIds.Count == 0)
                break;
            
            frontier = (_roleService.GetRoles(parentIds) ?? Enumerable.Empty<Role>()).ToList();
        }

        return false;
    }
    
    private ContentResult RedirectWithError(Uri redirectUri, string error, string state)
    {
        var separator = string.IsNullOrEmpty(redirectUri.Query) ? "?" : "&";
        var url = redirectUri.OriginalString + separator + "error=" + Uri.EscapeDataString(error);
        if (!string.IsNullOrEmpty(state))
            url += "&state=" + Uri.EscapeDataString(state);

        var jsRedirect = RedirectHelper.BuildRedirectHtml(url);
        return new ContentResult
        {
            Content = jsRedirect,
            ContentType = "text/html",
            StatusCode = 200
        };
    }

    /// <summary>
    /// Federation clients, or a missing AdminUrl setting, get 401 instead of a login page.
    /// </summary>
    private IActionResult RedirectToLogin(bool isFederationClient)
    {
        var adminUrl = _messageSettingsService.GetByKey(MessageKeys.AdminUrl);
        
        if (isFederationClient || string.IsNullOrWhiteSpace(adminUrl))
        {
            return Unauthorized();
        }

        // The query string keeps its leading "?", so the full authorize request is carried in
        // returnUrl and escaped as one value. A trailing slash on the admin URL is trimmed before
        // "/login" is added.
        var returnUrl = _oAuth20ServerService.GetIssuer() + "/v1/OAuth20/authorize" + Request.QueryString.Value;
        var loginUrl = adminUrl.TrimEnd('/') + "/login?returnUrl=" + Uri.EscapeDataString(returnUrl);

        var jsRedirect = RedirectHelper.BuildRedirectHtml(loginUrl);
        return new ContentResult
        {
            Content = jsRedirect,
            ContentType = "text/html",
            StatusCode = 200
        };
    }

    /// <summary>
    /// An incoming URI that is not absolute is rejected, and registered entries that fail to parse
    /// are skipped. A match needs the same scheme, host, port and case-sensitive path, and the same
    /// query only when the registered URI has one.
    /// </summary>
    private static bool IsRedirectUriValid(string incomingUri, ICollection<string> registeredUris, bool allowAnyWhenEmpty)
    {
        if (!registeredUris.FastAny())
            return allowAnyWhenEmpty;

        if (!Uri.TryCreate(incomingUri, UriKind.Absolute, out var incoming))
            return false;

        return registeredUris.Any(uri =>
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var registered))
                return false;
            return incoming.Scheme == registered.Scheme && incoming.Host == registered.Host &&
                   incoming.Port == registered.Port && incoming.AbsolutePath == registered.AbsolutePath &&
                   (string.IsNullOrWhiteSpace(registered.Query) || incoming.Query == registered.Query);
        });
    }
}
