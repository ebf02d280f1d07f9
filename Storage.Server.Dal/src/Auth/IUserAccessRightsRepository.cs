using Storage.Server.Contracts;
using Storage.Server.Dal.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Storage.Server.Dal.Auth
{
    /// <summary>
    /// Репозиторий для работы с правами доступа пользователя к сущностям
    /// </summary>
    public interface IUserAccessRightsRepository
    {
        /// <summary>
        /// Сохранить права доступа пользователя
        /// </summary>
        /// <param name="items">Список записей</param>
        /// <returns>Список записей</returns>
        List<UserAccessRight> Save(List<UserAccessRight> items);

        /// <summary>
        /// Получить связку по owner
        /// </summary>
        /// <param name="ownerId">ID сущности, для которой добавляется права доступа</param>
        /// <param name="entityType">Тип сущности</param>
        /// <returns>Список записей</returns>
        List<UserAccessRight> GetByOwner(long ownerId, EntityTypes entityType);

        /// <summary>
        /// Получить связку по user
        /// </summary>
        /// <param name="ownerIds">ID юзеров</param>
        /// <param name="entityType">Тип сущности</param>
        /// <returns>Список записей</returns>
        List<UserAccessRight> GetByUser(ICollection<long> ownerIds, EntityTypes entityType);

        /// <summary>
        /// Получить права доступа для пользователя и его ролей
        /// </summary>
        /// <param name="ownerIds">ID пользователя</param>
        /// <param name="roleIds">ID ролей</param>
        /// <param name="entityType">Тип сущности</param>
        /// <returns>Список прав доступа</returns>
        Task<IEnumerable<CommonAccessRight>> GetCommonByUserAsync(
            ICollection<long> ownerIds,
            ICollection<long> roleIds,
            EntityTypes entityType);

        /// <summary>
        /// Получить список сущностей с назначенными на них доступами.
        /// </summary>
        /// <param name="entityType">Тип сущности.</param>
        /// <param name="entityIds">Id сущностей.</param>
        Task<IEnumerable<CommonAccessRight>> GetCommonAsync(EntityTypes entityType, ICollection<long> entityIds);

        /// <summary>
        /// Получить доступ пользователя к сущностям
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="entityType">Тип сущности</param>
        /// <param name="entityIds">Список Id сущностей, доступы к которым нужно получить</param>
        /// <param name="context">Контекст запроса</param>
        /// <returns>Список связок User/Entity</returns>
        Task<IEnumerable<UserAccessRight>> GetAsync(long userId, EntityTypes entityType, ICollection<long> entityIds, ISessionContext context = null);

        /// <summary>
        /// Получить связки по типу сущности и ее Id
        /// </summary>
        /// <param name="entityType">Тип сущности</param>
        /// <param name="entityId">Id сущности</param>
        IEnumerable<UserAccessRight> Get(EntityTypes entityType, long entityId);

        /// <summary>
        /// Получить связки по типу сущности и ее Id
        /// </summary>
        /// <param name="entityType">Тип сущности</param>
        /// <param name="entityIds">Id сущностей</param>
        IEnumerable<UserAccessRight> Get(EntityTypes entityType, ICollection<long> entityIds);

        /// <summary>
        /// Вернуть уникальные ids пользователей, у которых есть права
        /// </summary>
        /// <param name="type">Тип сущности</param>
        /// <param name="entityIds">Список ids сущностей</param>
        List<long> GetUserWhoHasAccessRights(EntityTypes type, ICollection<long> entityIds);

        /// <summary>
        /// Получить id пользователи, которые имеют доступ к определённой сущности.
        /// </summary>
        /// <param name="entityType">Тип сущности.</param>
        /// <param name="entityId">Id сущности.</param>
        List<long> GetUsersByEntity(EntityTypes entityType, long entityId);

        /// <summary>Удалить записи с правами на сущности</summary>
        /// <param name="entityType">Тип сущности</param>
        /// <param name="entityIds">Id сущностей</param>
        /// <returns>Удачно ли прошло удаление</returns>
        bool Delete(EntityTypes entityType, ICollection<long> entityIds);

        /// <summary>Удалить записи по правам для указанных пользователей на сущность</summary>
        /// <param name="entityType">Тип сущности</param>
        /// <param name="entityId">Id сущности</param>
        /// <param name="userIds">Id пользователей</param>
        /// <returns>Была ли удалена запись</returns>
        bool Delete(EntityTypes entityType, long entityId, ICollection<long> userIds);
    }
}
