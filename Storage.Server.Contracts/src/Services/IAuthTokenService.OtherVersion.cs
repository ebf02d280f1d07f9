using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services.Entities;
using Storage.Server.Contracts.V2.Auth;

namespace Storage.Server.Contracts.Services
{
    /// <summary>
    /// Issues, refreshes, validates and revokes auth tokens.
    /// </summary>
    public interface IAuthTokenService
    {
        /// <summary>
        /// Revokes the given token.
        /// </summary>
        void Logout(string token);

        /// <summary>
        /// Returns the access token behind the given string, if it is valid.
        /// </summary>
        AccessToken GetValidToken(string token);

        AuthTokenResponse GetAuthValidToken(string token);

        AuthTokenEntity Login(ILoginCredentials credentials);

        /// <summary>
        /// Issues a token for a user already identified by SMS, bound to the device.
        /// </summary>
        AuthTokenEntity LoginSms(User user, Device device);

        /// <summary>
        /// The ip and systemName arguments default to empty strings when the caller has no value.
        /// </summary>
        AuthTokenEntity GetAuthTokenEntity(User user, Device device, string ip = "", string systemName = "");

        /// <summary>
        /// Issues a new token pair from refresh data rather than from credentials.
        /// </summary>
        AuthTokenEntity GetAuthTokenRefresh(GetAuthTokenRefreshData request);

        /// <summary>
        /// Логин для обычного и для мультиплатформенного приложения с поддержкой мультиавторизации
        /// </summary>
        /// <param name="credentials"></param>
        /// <returns></returns>
        AuthTokenEntity MultiLogin(ILoginCredentials credentials);

        /// <summary>
        /// Same login as MultiLogin, but the result also carries the context of the login.
        /// </summary>
        MultiLoginTokenResult MultiLoginWithContext(ILoginCredentials credentials);

        /// <summary>
        /// Логин для Web-SSO аутентификации
        /// </summary>
        /// <param name="application">Идентификатор общего клиента.</param>
        /// <exception cref="ErrorCodes.TimeIsUp"/>
        /// <exception cref="ErrorCodes.UserNotFoundOrWrongPassword"/>
        AccessToken MultiLoginAuth20(ILoginCredentials credentials, Application application);
    }
}
