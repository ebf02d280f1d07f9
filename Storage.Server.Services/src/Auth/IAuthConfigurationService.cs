namespace Storage.Server.Services.Auth
{
    /// <summary>
    /// Supplies the SAML2 sign-in settings.
    /// </summary>
    public interface IAuthConfigurationService
    {
        /// <summary>
        /// Возвращает активные настройки SSOv2
        /// </summary>
        /// <returns></returns>
        Saml2AuthConfiguration GetActiveSaml2();
    }
}
