using Storage.Server.Dal.Auth.Entities;

namespace Storage.Server.Dal.Auth
{
    /// <summary>Репозиторий конфигурации внешних auth-провайдеров (SAML2, OAuth2, Kerberos)</summary>
    public interface IAuthConfigurationRepository
    {
        /// <summary>Получить активную конфигурацию указанного типа</summary>
        /// <param name="type">Тип внешнего auth-провайдера</param>
        /// <returns>Активная конфигурация или null</returns>
        AuthConfiguration GetActiveByType(AuthConfigurationType type);

        /// <summary>Добавить новую конфигурацию</summary>
        /// <param name="configuration">Конфигурация</param>
        /// <returns>Сохранённая конфигурация</returns>
        AuthConfiguration Insert(AuthConfiguration configuration);

        /// <summary>Обновить конфигурацию</summary>
        /// <param name="configuration">Конфигурация</param>
        /// <returns>Сохранённая конфигурация</returns>
        AuthConfiguration Update(AuthConfiguration configuration);

        /// <summary>Деактивировать все конфигурации указанного типа, кроме конфигурации с указанным id</summary>
        /// <param name="type">Тип внешнего auth-провайдера</param>
        /// <param name="activeId">Id конфигурации, которая останется активной (0 — деактивировать все)</param>
        void DeactivateAllExcept(AuthConfigurationType type, long activeId);
    }
}
