/*
 * Implements IAuth20Service for SAML2. It returns the fixed saml2/Auth login and logout routes,
 * and it turns an access token known to IAuthTokenService into an OAuthAuthResponse. The
 * code-exchange and user-info members throw NotSupportedException, so only GetRequestUrl,
 * GetLogoutUrl and Auth produce results. The site URL and domain settings are read from
 * IMessageSettingsService on each call.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Services.Auth.Etd;

namespace Storage.Server.Services.Impl.Auth.Etd;

public sealed class Saml2Service : IAuth20Service
{
    private readonly IAuthTokenService _authTokenService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly ILogger _logger;

    public Saml2Service(
        IAuthTokenService authTokenService,
        IMessageSettingsService messageSettingsService,
        ILoggerFactory loggerFactory)
    {
        _authTokenService = authTokenService;
        _logger = loggerFactory.CreateLogger<Saml2Service>();
        _messageSettingsService = messageSettingsService;
    }

    public OAuthUserInfo GetUserInfoFromToken(string token)
    {
        throw new NotSupportedException();
    }

    public OAuthAccessToken GetAccessToken(string code, string state)
    {
        throw new NotSupportedException();
    }

    public OAuthUserInfo GetUserInfo(string oauthToken)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Both arguments are ignored. The login route is relative, while GetLogoutUrl builds an
    /// absolute URL from the site setting.
    /// </summary>
    public string GetRequestUrl(string referer = null, string deviceUid = null)
    {
        return $"/saml2/Auth/login";
    }

    public string GetLogoutUrl()
    {
        // The slash check keeps exactly one separator. A site URL ending in "/app/" yields
        // "/app/saml2/Auth/logout", and one ending in "/app" has "/" added first.
        var siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
        var lastSlash = "/";
        if (siteUrl.EndsWith(lastSlash))
        {
            lastSlash = string.Empty;
        }

        return $"{siteUrl}{lastSlash}saml2/Auth/logout";
    }

    public OAuthAuthResponse GetAuthResult(string code, string deviceUid, string accessToken, string state, ApiContext context)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Fails with Unauthorized when the token has no valid record, or when that record has no
    /// Token. Otherwise the reply pairs the configured domain with the token's access and refresh
    /// values, the user and user id, and the expiry.
    /// </summary>
    public OAuthAuthResponse Auth(string deviceUid, string accessToken, ApiContext context)
    {
        var validToken = _authTokenService.GetAuthValidToken(accessToken);
        if (validToken == null)
        {
            throw new ApiException(ApiStatusCode.Unauthorized, "Invalid token");
        }

        var domainName = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
        var siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
        var entity = _authTokenService.GetAuthValidToken(accessToken);
        if (entity?.Token == null)
        {
            throw new ApiException(ApiStatusCode.Unauthorized, "Invalid token");
        }

        var account = entity.User;
        // The IsEnabled check skips the logging call when information-level logging is off.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Success saml2 for user email:{UserEmail};id:{UserId}", account.Email, account.Id);
        }

        return new OAuthAuthResponse
        {
            Domain = domainName,
            Token = new Contracts.Chat.V2.Contacts.AuthTokenEntity
            {
                AuthToken = entity.Token.Token,
                RefreshToken = entity.Token.RefreshToken,
                UserId = account.Id,
                User = account,
                ExpiredAt = entity.Token.ExpiredAt
            }
        };
    }
}
