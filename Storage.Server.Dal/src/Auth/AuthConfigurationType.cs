namespace Storage.Server.Dal.Auth
{
    public enum AuthConfigurationType
    {
        /// <summary>
        /// Unknown is 0, the default for an unset type.
        /// </summary>
        Unknown = 0,
        Saml2 = 1,
        OAuth2 = 2,
        Kerberos = 3,
        /// <summary> KeyCloak (ЕСИА) sign-in settings, read by KeyCloakAuthService; a new value </summary>
        KeyCloak = 4,
    }
}
