using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Auth.Etd
{
    /// <summary>
    /// OAuth 2.0 sign-in: authorize URL, code exchange, user info and logout.
    /// </summary>
    public interface IAuth20Service
    {
        string GetLogoutUrl();

        OAuthUserInfo GetUserInfoFromToken(string token);

        /// <summary>
        /// Exchanges the authorization code, with its state, for an access token.
        /// </summary>
        OAuthAccessToken GetAccessToken(string code, string state);

        OAuthUserInfo GetUserInfo(string oauthToken);

        /// <summary>
        /// referer is optional and defaults to null. deviceUid is the id of the browser (device)
        /// that the sign-in state is kept for; GetAuthResult gets the same id with that state.
        /// </summary>
        string GetRequestUrl(string referer = null, string deviceUid = null);

        OAuthAuthResponse GetAuthResult(string code, string deviceUid, string accessToken, string state, ApiContext context);

        OAuthAuthResponse Auth(string deviceUid, string accessToken, ApiContext context);
    }
}
