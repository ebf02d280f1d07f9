using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.UserFavorites.Dto;
using Storage.Server.Services.UserFavorites.Entities;

namespace Storage.Server.Services.UserFavorites.Helpers
{
    /// <summary>
    /// Сервис для работы с избранными проектами и спринтами
    /// </summary>
    public interface IUserFavoritesProjectsHelper
    {
        /// <summary>
        /// Преобразует данные об избранных проектах в DTO с деталями проектов и спринтов
        /// Разделяет данные на проекты (Project) и спринты (SprintEntity)
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="favoriteData">Данные об избранных проектах и спринтах</param>
        /// <returns>Коллекция DTO с деталями об избранных проектах и спринтах</returns>
        ICollection<UserProjectsFavoritesDto> MapToFavoriteProjects(User user, ICollection<UserFavoriteDataModel> favoriteData);

        /// <summary>
        /// Проверяет права доступа пользователя к проектам или спринтам
        /// </summary>
        /// <param name="ids">Массив идентификаторов проектов или спринтов</param>
        /// <param name="entityType">Тип сущности (проект или спринт)</param>
        /// <param name="user">Пользователь</param>
        /// <returns>true, если у пользователя есть права на все указанные сущности</returns>
        bool CheckRights(long[] ids, EntityTypes entityType, User user);
    }
}
