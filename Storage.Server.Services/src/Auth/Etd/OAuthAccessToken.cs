namespace Storage.Server.Services.Auth.Etd
{
    /// <summary>
    /// Access token issued by the OAuth 2.0 sign-in provider for an authorization code.
    /// </summary>
    public sealed class OAuthAccessToken
    {
        public string AccessToken { get; set; }

        /// <summary>
        /// Lifetime of the token in seconds.
        /// </summary>
        public int ExpiresIn { get; set; }

        public string Scope { get; set; }

        /// <summary>
        /// Token type, usually "Bearer".
        /// </summary>
        public string TokenType { get; set; }
    }
}
