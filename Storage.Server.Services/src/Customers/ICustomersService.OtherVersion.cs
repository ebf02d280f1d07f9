using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Customers.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Customers
{
    /// <summary>
    /// Интерфейс для работы с заказчиками
    /// </summary>
    public interface ICustomersService
    {
        /// <summary>
        /// Получить список всех заказчиков без учета фильтров
        /// </summary>
        /// <returns>Полный список заказчиков, отсортированный по алфавиту</returns>
        List<Customer> GetAll();

        /// <summary>
        /// Добавить нового заказчика.
        /// </summary>
        /// <param name="isPack">Признак необходимости формирования пакета</param>
        /// <returns>Новый объект заказчика с заполнеными свойствами Id</returns>
        CustomerInfoModel AddNew(CustomerInfoModel customer, User currentUser, bool isPack = true);

        /// <summary>
        /// Получить данные для авторизации на почтовом сервере по ключу заказчика
        /// </summary>
        /// <param name="customerId">ИД заказчика</param>
        List<EmailServer> GetServer(int customerId);

        /// <summary>
        /// Получить заказчика для пользователя
        /// </summary>
        /// <param name="user">Пользователь</param>
        List<int> GetAvailableCustomers(User user);

        /// <summary>
        /// Получение списка ролей для назначения
        /// </summary>
        List<Role> GetAvailableRoles(User user, GetAvailableRolesRequest request);

        /// <summary>
        /// Получить дерево заказчиков
        /// </summary>
        /// <param name="customerId"> ИД компании </param>
        /// <param name="count"> Количество </param>
        /// <param name="offset"> Смещение </param>
        /// <param name="query"> Строка фильтра </param>
        /// <param name="totalCount"> Общее количество </param>
        /// <returns> Список заказчиков </returns>
        IEnumerable<Customer> GetAllTree(int customerId, int count, int offset, string query, out int totalCount);

        /// <summary>
        /// Поиск заказчиков по фильтрам: Name, Id
        /// </summary>
        /// <param name="customerIds">ИД компаний для просмотра</param>
        /// <param name="count">Количество</param>
        /// <param name="offset">Смещение</param>
        /// <param name="query">Строка для поиска</param>
        /// <param name="forceCustomerId">Указание заказчика, для которого нужно выбирать записи</param>
        /// <returns>Дерево заказчиков с учетом фильтров</returns>
        IEnumerable<Customer> GetByFilters(ICollection<int> customerIds, int count, int offset, string query, int? forceCustomerId = null);

        /// <summary>
        /// Получение списка заказчиков по фильтрам
        /// </summary>
        /// <param name="request">Фильтры</param>
        /// <param name="count">кол-во записей</param>
        /// <returns>Список заказчиков</returns>
        IEnumerable<Customer> GetByFilters(GetCustomerListRequest request, out int count);

        /// <summary>
        /// Получить количество всех заказчиков по заданному условию
        /// </summary>
        /// <param name="customerIds">ИД компании</param>
        /// <param name="query">Строка фильтра</param>
        /// <returns>Количество заказчиков</returns>
        int GetCount(ICollection<int> customerIds, string query);

        /// <summary>
        /// Получить заказчика по его ИД
        /// </summary>
        /// <param name="id">ИД заказчика</param>
        /// <returns>Найденный заказчик</returns>
        Customer GetById(int id);

        /// <summary>
        /// Получение заказчика по alias
        /// </summary>
        /// <param name="alias">Alias заказчика</param>
        /// <returns>Найденный заказчик</returns>
        Customer GetByAlias(string alias);

        /// <summary>
        /// Получить заказчика по его имени
        /// </summary>
        /// <param name="name">Имя заказчика</param>
        /// <returns>Найденный заказчик</returns>
        List<Customer> GetByName(string name, long? parentId);

        /// <summary>
        /// Получение всех доч.заказчиков для заказчика с ИД customerId
        /// </summary>
        /// <param name="customerId">ИД вышестоящего заказчика</param>
        /// <returns>Список всех заказчиков</returns>
        List<Customer> GetAllChildren(int customerId);

        /// <summary>
        /// Удаление заказчика с ИД равным ИД переданного заказчика
        /// </summary>
        /// <param name="customer">Заказчик для удаления</param>
        bool Delete(Customer customer);

        /// <summary>
        /// Добавление нового заказчика
        /// </summary>
        /// <param name="customer">Добавляемый заказчик</param>
        /// <param name="isPack">Признак необходимости формирования пакета</param>
        /// <returns>
        /// Добавленный заказчик с заполненным ИД
        /// </returns>
        Customer Add(Customer customer, bool isPack = true);

        /// <summary>Проверка доступа для текущего пользователя</summary>
        bool HasAccess(User user, long toUserId);

        /// <summary>
        /// Проверка доступа для текущего пользователя на редактирование конфига и лога работы
        /// </summary>
        bool HasAccessUserGet(User user);

        /// <summary>
        /// Проверка доступа на удаление пользователя
        /// </summary>
        bool HasAccessUserDelete(User user, long userId);

        /// <summary>
        /// Обновление заказчика помимо свойств Company, Address, CityId, EmailFrom, Fax, Parentid, Phone, PostIndex, StateId, Status, UtcTime, WwwAddress
        /// </summary>
        /// <param name="customer">Новые данные</param>
        /// <returns>
        /// Успешность обновления заказчика
        /// </returns>
        bool Update(Customer customer);

        /// <summary>
        /// Проверка существования заказчика
        /// </summary>
        /// <param name="company">Имя заказчика</param>
        /// <returns>Заказчик найден или нет</returns>
        bool IsExists(string company);

        /// <summary>
        /// Получение списка заказчиков по фильтрам
        /// </summary>
        /// <param name="roles">Роли пользователя</param>
        IEnumerable<int> SuccessCustomers(List<Role> roles);

        /// <summary>
        /// Получение количества активных и отключенных пользователей
        /// </summary>
        /// <param name="customerId">Айди заказчика, по которому подсчитывается кол-во</param>
        CounterContainer UserCountByCustomer(int customerId);

        /// <summary>
        /// Определение, является ли пользователь администратором заказчика
        /// </summary>
        /// <param name="roles">Роли пользователя</param>
        /// <param name="customerId">Идентификатор заказчика, по которому нужно проверить</param>
        bool IsAdmin(IEnumerable<Role> roles, int customerId);

        /// <summary>
        /// Определение, является ли пользователь администратором заказчика
        /// </summary>
        /// <param name="roles">Роли пользователя</param>
        /// <param name="customerId">Идентификатор заказчика, по которому нужно проверить</param>
        bool IsAdmin(IEnumerable<Role> roles, int? customerId);

        /// <summary>
        /// Определение, является ли пользователь директором (или администратором, если нет директоров), а также
        /// получение всех заказчиков, для которых есть данная роль.
        /// </summary>
        /// <param name="current">Текущий пользователь</param>
        /// <param name="customers">Результат проверки</param>
        bool IsAdmin(User current, out IEnumerable<int> customers);

        /// <summary>
        /// Определение является ли пользователь администратором/директором заказчика
        /// </summary>
        /// <param name="customerId">Идентификатор компании. Если не передан, то компания определяется по пользователю.</param>
        bool IsAdmin(User user, int? customerId);

        /// <summary>
        /// Получение дерева заказчиков
        /// </summary>
        IEnumerable<CustomerModel> TreeList(User user, string query);

        /// <summary>
        /// Получение корневого для заказчика заказчика
        /// </summary>
        Customer GetRootCustomer(int customerId);

        /// <summary>
        /// Проверяет, есть ли у пользователя доступ к какому-либо заказчику
        /// </summary>
        bool HasSuccessCustomers(User user, out List<int> customerIds);

        /// <summary>
        /// Изменить владельца.
        /// </summary>
        /// <param name="customerId">ИД заказчика.</param>
        /// <param name="ownerId">ИД нового владельца (или null).</param>
        void ChangeOwner(int customerId, long? ownerId);
    }
}
