using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Auth
{
    public interface IAuthService
    {
        /// <summary>
        /// Производит отложенный вход по указанным логину и паролю
        /// </summary>
        /// <param name="application">Инфомрмация о приложении</param>
        /// <param name="login">Логин пользователя</param>
        /// <param name="password">Пароль пользователя</param>
        /// <returns>Функция обратного вызова для неблокирующего вызова</returns>
        AccessToken Login(Application application, string login, string password);

        /// <summary>
        /// Производит отложенный вход по указанным логину и паролю
        /// </summary>
        /// <param name="application">Инфомрмация о приложении</param>
        /// <param name="login">Логин пользователя</param>
        /// <param name="password">Пароль пользователя</param>
        /// <param name="device">Идентификатор устройства</param>
        /// <returns>Функция обратного вызова для неблокирующего вызова</returns>
        AccessToken Login(Application application, string login, string password, Device device);

        /// <summary>
        /// Входит с указанным токеном
        /// </summary>
        /// <param name="token">Токен</param>
        /// <returns>Функция обратного вызова для неблокирующего вызова</returns>
        AccessToken Login(string token);

        /// <summary>
        /// Обновляет токен
        /// </summary>
        /// <param name="token">Старый токен</param>
        /// <param name="refreshToken">Токен для обновления</param>
        /// <returns></returns>
        AccessToken RefreshToken(string token, string refreshToken);

        /// <summary>
        /// Выходит и удаляет старую сессию по токену
        /// </summary>
        /// <param name="token">Токен</param>
        /// <returns>Функция обратного вызова для неблокирующего вызова</returns>
        void Logout(string token);

        /// <summary>
        /// Expires every active token of the user, for example after a password change.
        /// </summary>
        void MarkActiveTokensAsExpired(long userId);

        /// <summary>
        /// ip and serviceName default to empty strings when the caller does not pass them.
        /// </summary>
        AccessToken CreateToken(Application application, User user, Device device, string ip ="", string serviceName = "");

        /// <summary>
        /// Отключает действие токена
        /// </summary>
        /// <param name="tokenId"></param>
        /// <param name="user"></param>
        void DisableToken(long tokenId, User user);

        /// <summary>
        /// Отключает действие токена без проверки прав. Надо использовать только внутренне, для случаев, когда осознанно хотим удалить токен
        /// </summary>
        /// <param name="tokenId"></param>
        /// <param name="user"></param>
        void DisableTokenWithoutCheckRights(long tokenId, User user);

        /// <summary>
        /// Only tokens that are still active for the user are returned.
        /// </summary>
        IEnumerable<AccessToken> GetActiveTokens(long userId);
    }
}
