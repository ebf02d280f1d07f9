using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth
{
    /// <summary>Сервис работы с ролями</summary>
    public interface IRoleService
    {
        /// <summary>
        /// Возвращает список ролей по их id
        /// </summary>
        /// <param name="roleIds">Список id ролей</param>
        IEnumerable<Role> GetRoles(ICollection<long> roleIds);

        /// <summary>Возвращает ID пользователей, относящихся к роли</summary>
        /// <param name="roleId">ID роли</param>
        /// <returns>ID пользователей</returns>
        ICollection<long> GetUserIds(long roleId);

        /// <summary>
        /// Возвращает список ролей по ID клиента
        /// </summary>
        /// <param name="customerId">ID клиента</param>
        /// <param name="type">Тип роли</param>
        /// <returns>Список ролей</returns>
        IEnumerable<Role> GetByCustomerId(int customerId, RoleType type);

        /// <summary>
        /// Удаляет роль по ID
        /// </summary>
        /// <param name="id">ID роли</param>
        void Delete(long id);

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
        /// Обновить несколько ролей
        /// </summary>
        /// <param name="roles">Параметры ролей</param>
        void Update(ICollection<Role> roles);

        /// <summary>
        /// Добавить роль
        /// </summary>
        /// <param name="role">Параметры роли</param>
        Role Add(Role role);

        /// <summary>
        /// Добавить несколько ролей
        /// </summary>
        /// <param name="role">Ролли</param>
        /// <returns>Результат добавления</returns>
        IEnumerable<Role> Add(ICollection<Role> role);

        /// <summary>
        /// Получить данные о роли
        /// </summary>
        /// <param name="roleId">ID роли</param>
        /// <returns>Данные о роли</returns>
        Role GetRole(long roleId);

        /// <summary>
        /// Получить роли с количеством назначенных пользователей
        /// </summary>
        /// <param name="request">Запрос</param>
        /// <param name="count">Кол-во всех ролей, полученных из выборки</param>
        IEnumerable<CounterContainer<Role>> GetPagedWithUsersCount(GetRolesRequest request, out int count);

        /// <summary>
        /// Получить количество ролей
        /// </summary>
        /// <param name="customerIds">Id родителя</param>
        /// <param name="query">Строка поиска</param>
        /// <param name="roleTypes">Типы ролей</param>
        /// <returns>Количество ролей</returns>
        int GetCount(ICollection<int> customerIds, string query, ICollection<RoleType> roleTypes);

        /// <summary>
        /// Получить типы ролей
        /// </summary>
        /// <param name="customerIds">Id клиентов</param>
        /// <returns>Количество ролей по типам</returns>
        IEnumerable<CounterContainer<RoleType>> GetRoleTypes(ICollection<int> customerIds);

        /// <summary>
        /// Получить роли пользователя
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="noCache">Признак, указывающий не брать данные из кеша</param>
        /// <returns>Роли пользователей</returns>
        IEnumerable<Role> GetByUser(User user, bool noCache = false);

        /// <summary>
        /// Получить роли пользователей.
        /// </summary>
        /// <param name="users">Пользователи.</param>
        Dictionary<long, List<Role>> GetByUsers(ICollection<User> users);

        /// <summary>
        /// Получить роли для свойства Roles юзера
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <returns>Роли</returns>
        IEnumerable<Role> GetAssignedByUser(User user);

        /// <summary>
        /// Заполнить роли для пользователей
        /// </summary>
        /// <param name="user">Пользователи</param>
        void FillRolesFroUserUser(ICollection<User> user);

        /// <summary>Получить список ролей по клиентам</summary>
        /// <param name="customerIds">Клиенты</param>
        /// <param name="query">Условия поиска</param>
        /// <returns>Роли</returns>
        IEnumerable<Role> GetByCustomer(ICollection<int> customerIds, string query = null);

        /// <summary>Поиск ролей по строке</summary>
        IEnumerable<Role> SearchAll(string query);

        /// <summary>Обновить назначенные пользователю роли</summary>
        IEnumerable<Role> UpdateRoles(ICollection<long> ids, User user, User executer);

        /// <summary>
        /// Batch-назначить роли только новым пользователям.
        /// Существующие пользователи и их текущие роли не обновляются.
        /// </summary>
        /// <param name="users">Новые пользователи с заполненным Id.</param>
        /// <param name="roleIds">Роли, назначаемые каждому новому пользователю.</param>
        /// <param name="executer">Пользователь, выполняющий назначение.</param>
        void AssignRolesToNewUsers(
            IReadOnlyCollection<User> users,
            IReadOnlyDictionary<long, IReadOnlyCollection<long>> roleIds,
            User executer);

        /// <summary>Подсчет кол-ва ролей по клиентам</summary>
        /// <param name="customerIds">Список клиентов</param>
        /// <returns>Кол-во ролей по клиентам</returns>
        IEnumerable<CounterContainer<int>> GetCountByCustomers(ICollection<int> customerIds);

        /// <summary>Подсчет кол-ва ролей по типам ролей</summary>
        /// <param name="customerIds">Список клиентов</param>
        /// <returns>Кол-во ролей по клиентам</returns>
        IEnumerable<CounterContainer<RoleType>> GetCountByRoleType(ICollection<int> customerIds);

        /// <summary>
        /// Получить вложенные роли для роли
        /// </summary>
        /// <param name="id">Id роли</param>
        /// <returns>Список вложенных ролей</returns>
        IEnumerable<Role> GetChildren(long id);

        /// <summary>
        /// Изменить роль
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="customerId">Id организации</param>
        void ChangeUserCustomerRoles(User user, int customerId);

        /// <summary>
        /// Очистить кэш пользователя.
        /// </summary>
        /// <param name="userId">Id пользователя.</param>
        void ResetUserCache(long userId);
    }
}
