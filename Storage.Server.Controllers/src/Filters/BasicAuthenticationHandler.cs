/*
 * Authenticates each request for this scheme. The two OAuth paths are skipped, the path and IP are
 * logged, and the local service checks the device. A request with the UI auth cookie tries cookie
 * authentication first. A request without the cookie must carry an auth header. Both routes can
 * end in the service's general GetAuthenticateResult. On success, SetRequestUser puts the user
 * object into Context.Items["User"]. Any exception is logged and turned into a generic failure.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Services;
using Storage.Server.Services;


namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Аутентификация 
/// </summary>
public sealed class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>
    /// All credential checks and failure results are delegated to this service. The handler only
    /// picks which of its methods to call.
    /// </summary>
    private readonly ILocalAuthentificationService _localAuthentificationService;
    private readonly ILogger _logger;

    public BasicAuthenticationHandler(
        ILocalAuthentificationService localAuthentificationService,
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        System.Text.Encodings.Web.UrlEncoder encoder,
        ISystemClock clock)
        : base(options, logger, encoder, clock)
    {
        // Builds a logger typed to this handler from the factory, separate from the base class's
        // own logger.
        _logger = logger.CreateLogger<BasicAuthenticationHandler>();
        _localAuthentificationService = localAuthentificationService;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        try
        {
            // OAuth token endpoints: client credentials come in the request body,
            // not in the auth header, so they are not authenticated here.
            if (Request.Path.Equals(OAuthTokenPath, StringComparison.OrdinalIgnoreCase) ||
                Request.Path.Equals(OAuthRevokePath, StringComparison.OrdinalIgnoreCase))
                return AuthenticateResult.NoResult();

            var ip = Request.GetIp();
            // Checked once so the later informational messages skip building their arguments when
            // that level is off.
            var logInfo = _logger.IsEnabled(LogLevel.Information);
            
            if (logInfo)
                _logger.LogInformation("Request Path: {RequestPath} Ip: {Ip}", Request.Path, ip);
                
            var request = Request;
            var isModuleRequest = request.Headers.ContainsKey(TokenResponseExtension.NameModuleHeader);
            
            if (isModuleRequest && logInfo)
                _logger.LogInformation("Module header: X-Module:{HttpRequestHeader}", request.Headers["X-Module"]);
                
            // Runs for every request that reaches this point and may write to Response. Its result
            // is used only by the final GetAuthenticateResult call, not by the cookie path.
            var deviceId = _localAuthentificationService.CheckDevice(request, Response);
            
            if (request.Cookies.ContainsKey(TokenResponseExtension.UiNameAuthCookie))
            {
                // On success the result is returned at once. If the cookie fails, control falls
                // through to GetAuthenticateResult, so the cookie branch never requires an auth
                // header.
                if (_localAuthentificationService.AuthenticateByCookie(request, ip, out var result, Response, Scheme))
                    return SetRequestUser(result);
            }
            else
            {
                // Both the regular and the lower-case header name count, so either one lets the
                // request continue to GetAuthenticateResult.
                if (!request.Headers.ContainsKey(TokenResponseExtension.NameAuthHeader) &&
                    !request.Headers.ContainsKey(TokenResponseExtension.NameAuthHeaderLow))
                {
                    var authorizeAttr = Context.GetEndpoint()?.Metadata.GetMetadata<Microsoft.AspNetCore.Authorization.AuthorizeAttribute>();
                    
                    // Exact string comparison: only an [Authorize] whose scheme list is exactly
                    // "BasicAuthentication" triggers the Basic challenge. A list such as
                    // "A,BasicAuthentication" falls to the fail result below.
                    if (authorizeAttr?.AuthenticationSchemes == "BasicAuthentication")
                    {
                        // Writes the 401 and the Basic challenge straight to the response and
                        // returns NoResult, instead of a failure message.
                        Context.Response.StatusCode = 401;
                        Context.Response.Headers.Add("WWW-Authenticate", "Basic");
                        return AuthenticateResult.NoResult();
                    }
                    
                    return _localAuthentificationService.GetFailResult("Missing Authorization Header");
                }
            }
            
            var authenticateResult = _localAuthentificationService.GetAuthenticateResult(Context, ip, deviceId, Scheme);
            return SetRequestUser(authenticateResult);
        }
        catch (Exception e)
        {
            // The exception message goes only to the log. The caller gets the fixed text
            // "Authentication failed".
            _logger.LogError(e, "Authentication failed: {Message}", e.Message);
            return AuthenticateResult.Fail("Authentication failed");
        }
    }
    
    /// <summary>
    /// Returns the result unchanged. It records the user only when the result succeeded, the
    /// principal is a LocalClaimsPrincipal and its current identity is a UserIdentity. A null
    /// result passes through as null.
    /// </summary>
    private AuthenticateResult SetRequestUser(AuthenticateResult result)
    {
        if (result is not null &&
            result.Succeeded &&
            result.Principal is LocalClaimsPrincipal p &&
            p.CurrentIdentity is UserIdentity u)
        {
            Context.Items["User"] = u.User;
        }
        return result!;
    }

    /// <summary>
    /// Compared with OrdinalIgnoreCase, so "/API/V2/oauth20/TOKEN" also bypasses authentication.
    /// </summary>
    private static readonly PathString OAuthTokenPath = new PathString("/api/v2/OAuth20/token");
    private static readonly PathString OAuthRevokePath = new PathString("/api/v2/OAuth20/revoke");
}
