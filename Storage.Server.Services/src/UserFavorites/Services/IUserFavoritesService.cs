using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.UserFavorites.Dto;
using Storage.Server.Services.UserFavorites.Entities;

namespace Storage.Server.Services.UserFavorites.Services
{
    /// <summary>
    /// Сервис для работы с избранными проектами и спринтами пользователей
    /// </summary>
    public interface IUserFavoritesService
    {

        /// <summary>
        /// Создает записи в избранном для проектов или спринтов
        /// </summary>
        /// <param name="ids">Массив идентификаторов проектов или спринтов</param>
        /// <param name="entityType">Тип сущности (проект или спринт)</param>
        /// <param name="user">Пользователь, для которого добавляется в избранное</param>
        /// <returns>true, если операция выполнена успешно</returns>
        bool CreateUserFavorites(long[] ids, EntityTypes entityType, User user);

        /// <summary>
        /// Получает список избранных проектов или спринтов пользователя
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="entityType">Тип сущности (проект или спринт). Если не указан, возвращаются все типы</param>
        /// <returns>Коллекция записей избранного с полными данными</returns>
        ICollection<UserFavoriteDataModel> GetUserFavorites(User user, EntityTypes? entityType = null);

        /// <summary>
        /// Удаляет записи из избранного для указанных проектов или спринтов
        /// </summary>
        /// <param name="ids">Массив идентификаторов проектов или спринтов</param>
        /// <param name="entityType">Тип сущности (проект или спринт)</param>
        /// <param name="user">Пользователь</param>
        /// <returns>true, если операция выполнена успешно</returns>
        bool DeleteUserFavorites(long[] ids, EntityTypes entityType, User user);

        /// <summary>
        /// Удаляет все записи избранного указанного типа для пользователя
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="entityType">Тип сущности (проект или спринт)</param>
        /// <returns>true, если операция выполнена успешно</returns>
        bool DeleteUserFavorites(User user, EntityTypes entityType);

        /// <summary>
        /// Удаляет все избранные проекты и спринты пользователя в рамках заказчика
        /// При удалении пользователя из заказчика
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <returns>true, если операция выполнена успешно</returns>
        bool DeleteUserFavorites(User user);

        /// <summary>
        /// Получает полные данные об избранных проектах и спринтах
        /// Проекты отправляются в MailServer.Services для получения деталей
        /// Спринты отправляются в MailServer.Services для получения деталей
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <returns>Коллекция DTO с полными данными об избранных проектах и спринтах</returns>
        ICollection<UserProjectsFavoritesDto> GetFavoriteProjectItems(User user);
    }
}
