using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entities;

namespace Storage.Server.Dal.Auth
{
    /// <summary>Репозиторий ролей</summary>
    public interface IRoleRepository
    {
        /// <summary>
        /// Предварительная выборка всех связок пользователей с ролями
        /// </summary>
        /// <param name="userIds">Писок Id пользователей</param>
        /// <returns>Выборка с связками пользователь-роль</returns>
        IEnumerable<RoleUserRelation> GetRoleUserRelations(ICollection<long> userIds);

        /// <summary>Возвращает список всех ролей</summary>
        List<Role> GetAll();

        /// <summary>Возвращает список ролей по их ID</summary>
        /// <param name="ids">Список ID ролей</param>
        List<Role> Get(ICollection<long> ids);

        /// <summary>Возвращает информацию о роли по ее ExternalID</summary>
        /// <param name="id">Роли</param>
        Role GetByExternalId(string id);

        /// <summary>Получить роли пользователя</summary>
        /// <param name="user">Пользователь</param>
        /// <returns>Список ролей пользователя</returns>
        List<Role> GetByUser(User user);

        /// <summary>
        /// Получить роли нескольких пользователей.
        /// </summary>
        /// <param name="userIds">Id пользователей.</param>
        /// <param name="customerId">Id клиента.</param>
        List<Role> GetByUserIds(ICollection<long> userIds, int customerId);

        /// <summary>Получить список ролей по клиентам</summary>
        /// <param name="customerIds">Клиенты</param>
        /// <param name="like">Условия поиска</param>
        /// <param name="type">Тип ролей</param>
        /// <returns>Роли</returns>
        List<Role> GetByCustomer(ICollection<int> customerIds, string like = null, RoleType? type = null);

        /// <summary>
        /// Сохранить роль. Если роль с таким id существует, то редактировать, если такого id нет, то создать
        /// </summary>
        /// <param name="role">Роль</param>
        /// <returns>Id роли</returns>
        Role Save(Role role);

        /// <summary>Добавляет роль пользователю</summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="roleId">ID роли</param>
        void AddUserRole(long userId, long roleId);

        /// <summary>Добавить роли пользователю</summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="roleIds">Id ролей</param>
        void AddUserRole(long userId, ICollection<long> roleIds);

        /// <summary>
        /// Batch-добавить роли нескольким пользователям.
        /// </summary>
        /// <param name="userIds">Id пользователей.</param>
        /// <param name="roleIds">Id ролей.</param>
        void AddUserRoles(IReadOnlyCollection<long> userIds, IReadOnlyCollection<long> roleIds);

        /// <summary>Возвращает ID пользователей, относящихся к роли</summary>
        /// <param name="roleId">ID роли</param>
        /// <returns>ID пользователей</returns>
        ICollection<long> GetUserIds(long roleId);

        /// <summary>
        /// Возвращает уникальные ids пользователей по ролям.
        /// </summary>
        /// <param name="roleIds">Ids ролей.</param>
        List<long> GetUserIds(ICollection<long> roleIds);

        /// <summary>Удалить роль у пользователя</summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="roleId">ID роли</param>
        void DeleteUserRole(long userId, long roleId);

        /// <summary>Удалить роли у пользователя</summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="ids">Id ролей</param>
        void DeleteUserRole(long userId, ICollection<long> ids);

        /// <summary>Получение списка ролей</summary>
        IEnumerable<Role> GetList(RoleListOptionsExtended options);

        /// <summary>Получение количества ролей</summary>
        int GetCount(RoleListOptionsExtended options);

        /// <summary>Получение списка ролей</summary>
        IEnumerable<RoleInfo> GetRoleInfo(RoleListOptionsExtended request);

        /// <summary>Список ролей</summary>
        int GetRoleInfoCount(RoleListOptionsExtended request);

        /// <summary>
        /// Удалить список ролей
        /// </summary>
        /// <param name="ids">ID ролей</param>
        void Delete(ICollection<long> ids);

        /// <summary>
        /// Удалить роли для клиента
        /// </summary>
        /// <param name="customerId">ID клиента</param>
        void DeleteByCustomer(int customerId);

        /// <summary>
        /// Обновить роль
        /// </summary>
        /// <param name="role">Параметры роли</param>
        void Update(Role role);

        /// <summary>
        /// Получить кол-во ролей по типу роли
        /// </summary>
        /// <param name="customerIds">Id клиентов</param>
        /// <returns>Кол-во ролей по типу</returns>
        IEnumerable<CounterContainer<RoleType>> GetRoleTypesWithUsersCount(ICollection<int> customerIds);

        /// <summary>
        /// Получить кол-во пользователей в ролях
        /// </summary>
        /// <param name="ids">ID ролей</param>
        /// <param name="customerIds">ID клиентов</param>
        /// <returns>Кол-во пользователей в ролях</returns>
        IEnumerable<CounterContainer<long>> GetUsersCountByRole(ICollection<long> ids, ICollection<int> customerIds);

        /// <summary>
        /// Получить список ролей
        /// </summary>
        /// <param name="customerId">ID клиента</param>
        /// <param name="ids">Список ID ролей</param>
        /// <param name="like">Строка поиска</param>
        IEnumerable<RoleWithCounter> GetRolesWithUsersCount(int? customerId, ICollection<long> ids, string like = null);
    }
}
