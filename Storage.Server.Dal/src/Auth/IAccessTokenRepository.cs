using Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Storage.Server.Dal.Auth
{
    public interface IAccessTokenRepository
    {
        /// <summary>Получить токен по id</summary>
        /// <param name="id">Id токена</param>
        /// <returns>Токен</returns>
        AccessToken Get(long id);

        /// <summary>Получить токен по его значению</summary>
        /// <param name="token">значение токена</param>
        /// <returns>Токен</returns>
        AccessToken Get(string token);

        /// <summary>Получить токен по его рефреш значению</summary>
        /// <param name="token">значение рефреш токена</param>
        /// <returns>Токен</returns>
        AccessToken GetByRefreshToken(string token);

        /// <summary>Создать токен доступа для пользователя</summary>
        /// <param name="token">Токен</param>
        /// <returns>Id добавленой записи</returns>
        long? Add(AccessToken token);

        /// <summary>Обновить токен</summary>
        /// <param name="token">записанный в систему токен</param>
        bool Update(AccessToken token);

        /// <summary>Удалить токен</summary>
        /// <param name="id">id токена</param>
        bool Delete(int id);

        /// <summary>Удалить токен из системы</summary>
        /// <param name="token">Токен</param>
        bool Delete(string token);

        /// <summary>
        /// This overload takes a user id, while Delete(int) takes a token id. Only the argument
        /// type picks between them: an int argument binds to Delete(int id), and a long argument
        /// binds here. Callers holding a token id as long will therefore call this user-wide
        /// overload. Cast the argument explicitly to make the choice obvious when changing either
        /// overload.
        /// </summary>
        void Delete(long userId);

        /// <summary>
        /// Отзыв пользователя.
        /// </summary>
        /// <param name="userId">Id пользователя.</param>
        void MarkActiveTokensAsExpired(long userId);

        /// <summary>
        /// Последний вход пользователя.
        /// </summary>
        /// <param name="userId">Id пользователя.</param>
        DateTime? GetLastUserLogin(long userId);

        /// <summary>
        /// Активные токены.
        /// </summary>
        /// <param name="userId">Id пользователя.</param>
        IEnumerable<AccessToken> GetActiveTokens(long userId);

        /// <summary>
        /// Активные токены.
        /// </summary>
        /// <param name="userId">Id пользователя.</param>
        /// <param name="limit">Ограничение по количеству.</param>
        IEnumerable<AccessToken> GetActiveTokens(long userId, int limit);
    }
}
