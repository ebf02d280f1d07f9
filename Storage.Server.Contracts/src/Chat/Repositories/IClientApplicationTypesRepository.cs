namespace Storage.Server.Contracts.Chat.Repositories
{
    using System.Collections.Generic;

    using Storage.Server.Contracts.Models;

    /// <summary>
    /// Client application types and their versions, per user.
    /// </summary>
    public interface IClientApplicationTypesRepository
    {
        /// <summary>
        /// Добавляет новое приложение
        /// </summary>
        /// <param name="userId"> ИД пользователя </param>
        /// <param name="type"> Данные приложения </param>
        /// <returns>результат</returns>
        ClientApplicationType Add(long userId, ClientApplicationType type);

        /// <summary>
        /// Получить типы приложения
        /// </summary>
        IEnumerable<ClientApplicationType> GetTypes();

        /// <summary>
        /// Вернуть тип приложения
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="typeId">Type Id</param>
        /// <returns>Тип приложения</returns>
        ClientApplicationType Get(long userId, long typeId);

        /// <summary>
        /// Изменить тип приложения
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="type">Новые данные приложения</param>
        /// <returns>Результат</returns>
        ClientApplicationType Update(long userId, ClientApplicationType type);

        /// <summary>
        /// Удаление приложения
        /// </summary>
        /// <param name="userId">ID пользователя</param>
        /// <param name="clientApplicationTypeId">ID приложения</param>
        void Remove(long userId, long clientApplicationTypeId);

        /// <summary>
        /// Получ.версии приложений пользователя
        /// </summary>
        /// <param name="appTypeId">Id приложения</param>
        /// <returns>Версии приложений</returns>
        IEnumerable<ClientApplicationTypeVersion> GetAppTypeVersions(long appTypeId);

        /// <summary>
        /// Вернуть текущую версию для типа приложения
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="appTypeId">Id приложения</param>
        /// <returns>Версия приложения</returns>
        ClientApplicationTypeVersion GetCurrentVersion4AppType(long userId, long appTypeId);

        /// <summary>
        /// Получ.версию приложения
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="versionId">Id версии</param>
        /// <returns>Версию приложения</returns>
        ClientApplicationTypeVersion GetVersionById(long userId, long versionId);
    }
}
