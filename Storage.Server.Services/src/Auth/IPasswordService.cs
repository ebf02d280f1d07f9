namespace Storage.Server.Services.Auth
{
    /// <summary>
    /// Сервис для работы с паролями
    /// </summary>
    public interface IPasswordService
    {
        /// <summary>
        /// Получает хэш пароля для пользователя
        /// </summary>
        /// <param name="password">Отрытый пароль</param>
        /// <param name="externalId">Идентификатор для сравнения с пользователями</param>
        /// <returns></returns>
        string GetHash(string password, string externalId);
        
        /// <summary>
        /// Получает хэш пароля для пользователя новым алгоритмом
        /// </summary>
        /// <param name="password">Отрытый пароль</param>
        /// <param name="externalId">Идентификатор для сравнения с пользователями</param>
        /// <returns></returns>
        string GetHashNew(string password, string externalId);
        
        /// <summary>
        /// Получает хэш исходного пароля
        /// </summary>
        /// <param name="password">Отрытый пароль</param>
        /// <returns></returns>
        string GetClientPassword(string password);
        
        /// <summary>
        /// Получает хэш пароля для пользователя алгоритмом подсчета по умолчанию
        /// </summary>
        /// <param name="password">Отрытый пароль</param>
        /// <param name="externalId">Идентификатор для сравнения с пользователями</param>
        /// <returns></returns>
        string GetHashDefault(string password, string externalId);
    }
}
