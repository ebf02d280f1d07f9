// Stand-in for the outside government sign-in services (ETD, GASU, Gosuslugi/ESIA). Those servers
// can't be reached from here and are not rebuilt: every sign-in through them is refused the way the
// IAuth20Service callers handle a failed outside sign-in. No token is issued and no user is made.
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Auth.Etd;

namespace Storage.Server.Services.Impl.Auth.Etd;

/// <summary>
/// Base of the stand-ins for the outside sign-in services. Auth, the code exchange and user info
/// refuse with Unauthorized (as KeyCloakAuthService does for a token it cannot verify), GetAuthResult
/// answers with an Error (as KeyCloakAuthService does for any failure), the token sync gets no user
/// info, and there is no outside page to log out from.
/// </summary>
public abstract class ExternalSignInStandIn : IAuth20Service
{
    private readonly ILogger _logger;

    protected ExternalSignInStandIn(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>Name of the outside sign-in service, used in messages.</summary>
    protected abstract string ServiceName { get; }

    private string NotAvailableMessage => $"The outside sign-in service {ServiceName} is not available on this server";

    public string GetLogoutUrl()
    {
        return string.Empty;
    }

    /// <summary>
    /// No user info comes back; the token sync handler logs the empty response and saves nothing.
    /// </summary>
    public OAuthUserInfo GetUserInfoFromToken(string token)
    {
        _logger.LogWarning("{Message}: user info for a token refused", NotAvailableMessage);
        return null;
    }

    public OAuthAccessToken GetAccessToken(string code, string state)
    {
        throw Refuse("code exchange");
    }

    public OAuthUserInfo GetUserInfo(string oauthToken)
    {
        throw Refuse("user info");
    }

    /// <summary>
    /// There is no outside authorize page to send the browser to.
    /// </summary>
    public string GetRequestUrl(string referer = null, string deviceUid = null)
    {
        throw Refuse("authorize address");
    }

    public OAuthAuthResponse GetAuthResult(string code, string deviceUid, string accessToken, string state, ApiContext context)
    {
        _logger.LogWarning("{Message}: sign-in refused for device {DeviceUid}", NotAvailableMessage, deviceUid);
        return new OAuthAuthResponse { Error = NotAvailableMessage };
    }

    public OAuthAuthResponse Auth(string deviceUid, string accessToken, ApiContext context)
    {
        throw Refuse("sign-in by token");
    }

    private ApiException Refuse(string what)
    {
        _logger.LogWarning("{Message}: {What} refused", NotAvailableMessage, what);
        return new ApiException(ApiStatusCode.Unauthorized, NotAvailableMessage);
    }
}
