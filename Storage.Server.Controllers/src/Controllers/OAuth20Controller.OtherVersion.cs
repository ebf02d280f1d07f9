/*
 * Signs users in through an external authorization service and issues authorization codes to
 * registered OAuth clients, under the api/v1/OAuth20 route. GetCode sends the browser to the
 * service's request URL and sets a five-minute service-type cookie. The service comes back to
 * AcceptCode, which either authenticates a passed authToken or exchanges the code, writes the auth
 * cookies and redirects. LoginByToken authenticates from a stored token cookie and answers with
 * JSON instead of a page. Every redirect goes through RedirectPage, which fills the _html template
 * and is sent as an HTML page with status 200 rather than a 3xx, so cookies set on the same
 * response come with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Services;
using Storage.Server.Services.Auth.Etd;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Services.Impl.Auth;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Controllers.Controllers
{
    [Route("api/v1/OAuth20")]
    [ApiController]
    public class OAuth20Controller : BaseControllerV2
    {
        /// <summary>
        /// Page template with a single {0} slot inside a JavaScript string literal, which
        /// RedirectPage fills with the JavaScript-encoded URL. Because it goes through
        /// String.Format, any literal brace added here must be doubled.
        /// </summary>
        private string _html =
            "<html><body><form><div></div></form><script>window.location.replace(\"{0}\"); </script></body></html>";

        private readonly IAuth20Service _service;
        private readonly ILogger _logger;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserAuthActivityService _userAuthActivityService;
        private readonly IClientsRepository _clientsRepository;
        private readonly OAuth20ServerService _oAuth20ServerService;

        public OAuth20Controller(IAuth20Service service, ILogger<OAuth20Controller> logger, IMessageSettingsService messageSettingsService,
            IUserAuthActivityService userAuthActivityService, IClientsRepository clientsRepository, OAuth20ServerService oAuth20ServerService)
        {
            _service = service;
            _logger = logger;
            _messageSettingsService = messageSettingsService;
            _userAuthActivityService = userAuthActivityService;
            _clientsRepository = clientsRepository;
            _oAuth20ServerService = oAuth20ServerService;
        }

        /// <summary>
        /// Запрашиваем кодовое слово для авторизации
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("Code")]
        public IActionResult GetCode(string type = "disk")
        {
            // The cookie domain comes from the KeyDomain setting and falls back to DefaultDomain.
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
                TokenResponseExtension.DefaultDomain);
            
            // AddDeviceUid is given the cookie domain, and the uid it returns goes into the
            // request URL for the authorization service.
            var deviceUid = AddDeviceUid(domain);
            
            var referer = Request.Headers["Referer"];
            var url = _service.GetRequestUrl(referer, deviceUid);

            if (!string.IsNullOrEmpty(type))
            {
                // The service type lives only five minutes. An empty type sets no cookie, while an
                // omitted one defaults to "disk".
                Response.AddCookie(TokenResponseExtension.AuthServiceType, type, DateTime.UtcNow.AddMinutes(5),
                    domain, true);
            }

            var result = new ContentResult
            {
                Content = RedirectPage(url),
                ContentType = "text/html",
                StatusCode = 200
            };

            return result;
        }

        /// <summary>
        /// Авторизация по токену, сохраненному в cookie
        /// </summary>
        [HttpGet]
        [Route("LoginByToken")]
        public IActionResult LoginByToken()
        {
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
                TokenResponseExtension.DefaultDomain);

            // The OAuthAccessToken cookie is preferred, and MySchoolToken is read only when it is
            // absent.
            var accessToken = Request.Cookies[TokenResponseExtension.OAuthAccessToken] ?? Request.Cookies[TokenResponseExtension.MySchoolToken];

            var deviceUid = AddDeviceUid(domain);
            if (!string.IsNullOrEmpty(accessToken))
            {
                try
                {
                    var authResponse = _service.Auth(deviceUid, accessToken, Request.GetApiContext());
                    // A null response, or one without a token, gives 400 "Invalid token".
                    if (authResponse?.Token != null)
                    {
                        // The user is cleared before the token goes to AddAuthCookie and into the
                        // JSON body.
                        authResponse.Token.User = null;
                        var encToken = Response.AddAuthCookie(authResponse.Token, domain);
                        // The body holds the value AddAuthCookie returned as token, plus the
                        // service's auth token, its expiry and the domain.
                        return Ok(new {token = encToken, authToken = authResponse.Token.AuthToken, expiredAt = authResponse.Token.ExpiredAt, authResponse.Domain});
                    }

                    return BadRequest("Invalid token");
                }
                catch (Exception ex)
                {
                    // Any exception from Auth or the cookie step is logged and answered as 400,
                    // with its message appended to the "Cookie not found" text.
                    _logger.LogError(ex, "{ExMessage}", ex.Message);
                    return BadRequest("Cookie not found: " + ex.Message);
                }
            }
            else
            {
                return BadRequest("Cookie not found: " + TokenResponseExtension.OAuthAccessToken);
            }
        }


        /// <summary>
        /// Writes the auth cookie for the token, then returns a page that moves the browser to
        /// RedirectUrl. The cookie and the page share one 200 response.
        /// </summary>
        private IActionResult MapToResult(OAuthAuthResponse result, string domain)
        {
            Response.AddAuthCookie(result.Token, domain);

            var contentResult = new ContentResult
            {
                Content = RedirectPage(result.RedirectUrl),
                ContentType = "text/html",
                StatusCode = 200
            };
            return contentResult;
        }

        private string RedirectPage(string url)
        {
            return String.Format(CultureInfo.InvariantCulture, _html,
                JavaScriptEncoder.Default.Encode(url ?? string.Empty));
        }

        /// <summary>
        /// Расшифровывает авторизационную cookie
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("Decrypt")]
        public IActionResult Decrypt()
        {
            // Reads the UI auth cookie and returns its decrypted value as the response body.
            var rawToken = Request.Cookies[TokenResponseExtension.UiNameAuthCookie];

            return Ok(rawToken.Decrypt());
        }

        /// <summary>
        /// Авторизируемся по полученному коду после редиректа
        /// от сервиса авторизации
        /// </summary>
        [HttpGet]
        [Route("AcceptCode")]
        public IActionResult AcceptCode(string code, string session_state, string state, string authToken, string type = null)
        {
            // There are two paths. With authToken, the token is authenticated directly. Without
            // it, the code from the authorization service is exchanged through GetAuthResult.
            var apiContext = HttpContext.Request.GetApiContext();

            // Without a device cookie, a fresh GUID is used for this request only and is not
            // written back as a cookie here.
            var deviceUid = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie] ??
                            Guid.NewGuid().ToString();

            if (!string.IsNullOrEmpty(authToken))
            {
                var result = _service.Auth(deviceUid, authToken, apiContext);
                if (result?.Token == null)
                    return BadRequest("Invalid token");
                // Type is set before Encrypt, so the encrypted value passed to AddAuthCookieUi
                // includes it.
                result.Token.Type = type;
                var prevValue = result.Token.Encrypt();
                // The domain gets a leading dot, e.g. "example.org" becomes ".example.org".
                Response.AddAuthCookieUi(result.Token, prevValue, "."+result.Domain);

                // A missing RedirectUrl sends the browser to the site root.
                return new ContentResult()
                {
                    Content = RedirectPage(result.RedirectUrl ?? "/"), ContentType = "text/html", StatusCode = 200
                };
            }

            // A MySchoolToken cookie from an earlier sign-in, if present, is handed to the code
            // exchange.
            string mySchoolToken = Request.Cookies[TokenResponseExtension.MySchoolToken];

            var authResult = _service.GetAuthResult(code, deviceUid, mySchoolToken,
                state, apiContext);

            // An error is answered with status 200 and a JSON body such as {"Error":"..."}, not
            // with a redirect.
            if (!string.IsNullOrEmpty(authResult.Error))
            {
                return new ContentResult()
                { StatusCode = 200, Content = JsonConvert.SerializeObject(new { authResult.Error })};
            }

            // The new access token is stored for ExpiresIn seconds from now, e.g. 3600 gives a
            // cookie valid for one hour.
            if (authResult.EtdAccessToken != null)
            {
                Response.AddCookie(TokenResponseExtension.MySchoolToken, authResult.EtdAccessToken.AccessToken,
                    DateTime.UtcNow.AddSeconds(authResult.EtdAccessToken.ExpiresIn), authResult.Domain, true);
            }
            // Reaching here requires GetAuthResult to have returned a token with a user. The
            // sign-in is recorded with that user's id and login.
            _userAuthActivityService.UserAuthActivity(HttpContext, AuthActionType.SignIn, authResult.Token.User.Id,
                authResult.Token.User.Login);

            return MapToResult(authResult, authResult.Domain);
        }

        /// <summary>
        /// Предыдущий функционал - Получить токен для доступа к ресурсам. Нужный метод перенесён в контроллер AuthController 
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("authorize")]
        public IActionResult Authorize([FromQuery]string client_id, string redirect_uri, string response_type, string scope, string state)
        {
            // Both client_id and redirect_uri must be non-empty, or the answer is 400.
            if (string.IsNullOrEmpty(client_id) || string.IsNullOrEmpty(redirect_uri))
            {
                return BadRequest("Empty client_id or redirect_uri");
            }

            var client = _clientsRepository.GetByClientId(client_id);
            if (client == null)
            {
                return BadRequest("Not found application by client_id");
            }

            // A code is generated for the client and saved together with the signed-in user's id.
            var code = _oAuth20ServerService.GetAuthorizationCode(client_id);

            _clientsRepository.SaveCode(new AuthorizationCode
            {
                Code = code,
                ClientId = client_id,
                UserId = CurrentUser.Id
            });

            // Legacy clients with no registered URIs accept any redirect_uri. Other clients with
            // none accept nothing.
            if (!IsRedirectUriValid(redirect_uri, client.ValidRedirectUris(), client.ClientType == AuthClientType.Legacy))
            {
                return BadRequest("Wrong redirect_uri " + redirect_uri);
            }

            // Only state is escaped, e.g. "a b" becomes "a%20b". A null state gives an empty state
            // parameter.
            var content = $"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state ?? string.Empty)}"; 

            return new ContentResult
            {
                Content = RedirectPage(content), ContentType = "text/html", StatusCode = 200
            };
        }

        private static bool IsRedirectUriValid(string incomingUri, ICollection<string> registeredUris, bool allowAnyWhenEmpty)
        {
            if (!registeredUris.FastAny( null))
                return allowAnyWhenEmpty;

            return registeredUris.Any(uri =>
            {
                var incoming = new Uri(incomingUri);
                var registered = new Uri(uri);

                return incoming.Scheme == registered.Scheme &&
                       incoming.Host == registered.Host &&
                       incoming.Port == registered.Port &&
                       incoming.AbsolutePath == registered.AbsolutePath &&
                       (string.IsNullOrWhiteSpace(registered.Query) || incoming.Query == registered.Query);
            });
        }
    }
}
