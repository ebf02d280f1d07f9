using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.UserHiddenEntities
{
    /// <summary>
    /// Сервис для сокрытия
    /// </summary>
    public interface IUserHiddenEntitiesService
    {
        /// <summary>
        /// Сохранение сущности
        /// </summary>
        void Save(long entityId, EntityTypes entityTypes, User user);

        /// <summary>
        /// Сущность скрыта?
        /// </summary>
        /// <param name="entityId">ид сущности</param>
        /// <param name="entityTypes">тип сущности</param>
        /// <param name="user">пользователь</param>
        bool IsEntityHidden(long entityId, EntityTypes entityTypes, User user);

        /// <summary>
        /// Получить id скрытых сущностей по id сущностей
        /// </summary>
        /// <param name="entityIds">список id сущностей, среди которых нужно искать скрытые</param>
        /// <param name="entityTypes">тип сущности</param>
        /// <param name="user">пользователь</param>
        List<long> GetByIds(List<long> entityIds, EntityTypes entityTypes, User user);

        /// <summary>
        /// Удалить из скрытых
        /// </summary>
        /// <param name="entityId">ид сущности</param>
        /// <param name="entityTypes">тип сущности</param>
        /// <param name="user">пользователь</param>
        void Remove(long entityId, EntityTypes entityTypes, User user);
    }
}
