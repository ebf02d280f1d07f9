using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Server.Services.Federation
{
    /// <summary>
    /// Клиент OAuth 2.0 к Home-серверу: authorization_code, password, refresh и userinfo.
    /// </summary>
    public interface IFederationSsoService
    {
        /// <summary>
        /// Формирует URL авторизации на Home-сервере.
        /// </summary>
        string BuildAuthorizeUrl(FederationServerEntity home, string redirectUri, string state, string clientId);

        /// <summary>
        /// redirectUri must be the same value that was passed to BuildAuthorizeUrl, because the
        /// OAuth 2.0 authorization_code grant requires the two to match.
        /// </summary>
        Task<FederationTokenResult> ExchangeCodeAsync(FederationServerEntity home, string code, string redirectUri,
            string clientId, string clientSecret, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the refresh token from an earlier FederationTokenResult. It uses the same client
        /// id and secret as the code exchange.
        /// </summary>
        Task<FederationTokenResult> RefreshAsync(FederationServerEntity home, string refreshToken, string clientId,
            string clientSecret, CancellationToken cancellationToken = default);

        /// <summary>
        /// Получение токена по логину и паролю
        /// </summary>
        Task<FederationTokenResult> PasswordGrantAsync(FederationServerEntity home, string login, string password,
            string clientId, string clientSecret, CancellationToken cancellationToken = default);

        /// <summary>Профиль пользователя по access_token на Home-сервере.</summary>
        Task<FederationUserInfoDto> GetUserInfoAsync(FederationServerEntity home, string accessToken, CancellationToken cancellationToken = default);
    }
}
