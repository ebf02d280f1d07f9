namespace Storage.Server.Services.Auth.Etd
{
    /// <summary>
    /// User data the outside sign-in provider returns (OpenID Connect user info).
    /// </summary>
    public sealed class OAuthUserInfo
    {
        /// <summary>
        /// Subject: the user's id at the provider.
        /// </summary>
        public string Sub { get; set; }
        public string PreferredUsername { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string FamilyName { get; set; }
        public string Email { get; set; }
        public bool IsEmailVerified { get; set; }
        public string Gender { get; set; }
        public string Locale { get; set; }
        /// <summary>
        /// Identifier in the ESIA state sign-in service.
        /// </summary>
        public string EsiaIdentifier { get; set; }
        /// <summary>
        /// User id in the ETD system (the "etd_id" claim).
        /// </summary>
        public long? EtdId { get; set; }
    }
}
