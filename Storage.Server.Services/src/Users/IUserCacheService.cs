namespace Storage.Server.Services.Users
{
    /// <summary>
    /// Сервис для управления кешем данных пользователей
    /// </summary>
    public interface IUserCacheService
    {
        /// <summary>
        /// Сбросить кеш данных с пользователем
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        void Clear(long userId);
    }
}
