using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services.Auth.Etd
{
    /// <summary>
    /// Outcome of signing in through an outside provider: the server's own token, the cookie
    /// domain and where to send the browser, or the error.
    /// </summary>
    public sealed class OAuthAuthResponse
    {
        /// <summary>
        /// Token of the signed-in user; null when signing in failed.
        /// </summary>
        public AuthTokenEntity Token { get; set; }

        /// <summary>
        /// Domain the authentication cookie is set for.
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Address the browser is sent to afterwards.
        /// </summary>
        public string RedirectUrl { get; set; }

        /// <summary>
        /// Why signing in failed.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Provider access token obtained for the authorization code; null when the caller gave
        /// its own access token.
        /// </summary>
        public OAuthAccessToken EtdAccessToken { get; set; }
    }
}
