using Storage.Server.Contracts;
using Storage.Server.Dal.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Storage.Server.Dal.Auth
{
    /// <summary>
    /// Репозиторий для работы с правами доступа роли к сущностям
    /// </summary>
    public interface IRoleAccessRightsRepository
    {
        /// <summary>
        /// Сохранить права доступа
        /// </summary>
        /// <param name="items">Список записей</param>
        /// <returns>Список записей</returns>
        List<RoleAccessRight> Save(List<RoleAccessRight> items);

        /// <summary>
        /// Получить связку по owner
        /// </summary>
        /// <param name="ownerId">ID сущности, для которой добавляется права доступа</param>
        /// <param name="type">Тип сущности</param>
        /// <returns>Список записей</returns>
        List<RoleAccessRight> GetByOwner(long ownerId, EntityTypes type);

        /// <summary>
        /// Получить права доступа для роли
        /// </summary>
        /// <param name="roleIds">ID роли</param>
        /// <param name="type">Тип сущности</param>
        /// <returns>Список прав доступа</returns>
        List<RoleAccessRight> GetByRole(ICollection<long> roleIds, EntityTypes type);

        /// <summary>
        /// Получить связки по Id сущностей
        /// </summary>
        /// <param name="entityType">Тип сущности</param>
        /// <param name="entityIds">ID сущностей</param>
        /// <returns>Список записей</returns>
        IEnumerable<RoleAccessRight> GetByEntityIds(EntityTypes entityType, ICollection<long> entityIds);

        /// <summary>
        /// Вернуть все связки для одной сущности.
        /// </summary>
        /// <param name="entityType">Тип сущности.</param>
        /// <param name="entityId">Идентификатор сущности.</param>
        IEnumerable<RoleAccessRight> GetByEntityId(EntityTypes entityType, long entityId);

        /// <summary>
        /// Проверка наличия доступа ролей к сущностям
        /// </summary>
        /// <param name="roleIds">Id ролей</param>
        /// <param name="type">Тип сущности</param>
        /// <param name="entityIds">Id сущностей</param>
        /// <param name="context">Контекст запроса</param>
        /// <returns>Связки сущностей с ролями</returns>
        Task<IEnumerable<RoleAccessRight>> GetAsync(ICollection<long> roleIds, EntityTypes type, ICollection<long> entityIds, ISessionContext context = null);

        /// <summary>
        /// Вернуть все роли, которым напрямую назначена сущность.
        /// </summary>
        /// <param name="entityId">Идентификатор сущности.</param>
        /// <param name="entityType">Тип сущности.</param>
        List<long> GetRolesByEntity(long entityId, EntityTypes entityType);

        /// <summary>Удалить записи с правами на сущности.</summary>
        /// <param name="entityType">Тип сущности</param>
        /// <param name="entityIds">Id сущностей</param>
        /// <returns>Удачно ли удалилось</returns>
        bool Delete(EntityTypes entityType, ICollection<long> entityIds);

        /// <summary>Удалить записи по правам для указанных пользователей на сущность.</summary>
        /// <param name="entityType">Тип сущности</param>
        /// <param name="entityId">Id сущности</param>
        /// <param name="roleIds">Id ролей</param>
        /// <returns>Была ли удалена запись</returns>
        bool Delete(EntityTypes entityType, long entityId, ICollection<long> roleIds);
    }
}
