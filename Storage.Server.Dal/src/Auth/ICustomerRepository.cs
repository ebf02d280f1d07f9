using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Dal.Auth
{
    /// <summary>Репозиторий для работы с клиентами</summary>
    public interface ICustomerRepository
    {
        /// <summary>Возвращает клиентов по имени</summary>
        List<Customer> GetByName(string name, long? parentId);

        /// <summary>Меняет владельца на данном клиенте</summary>
        bool ChangeOwner(long id, long ownerId);

        /// <summary>Возвращает клиента по его владельцу</summary>
        Customer GetByUserId(long userId);

        /// <summary>Возвращает клиента по его алиасу</summary>
        Customer GetByAlias(string alias);

        /// <summary>Получение списка всех организаций</summary>
        /// <returns>Список организаций</returns>
        IEnumerable<Customer> List();

        /// <summary>Получение списка всех организаций</summary>
        /// <returns>Список организаций</returns>
        IEnumerable<Customer> All();

        /// <summary>
        /// Получение списка организаций по строке поиска
        /// </summary>
        /// <param name="like">Строка поиска</param>
        /// <returns>Выборка организаций</returns>
        IEnumerable<Customer> Search(string like);

        /// <summary>
        /// Получение списка активных организаций по строке поиска
        /// с фильтрацией по доступным id
        /// </summary>
        /// <param name="like">Строка поиска</param>
        /// <param name="accessibleIds">Список доступных id клиентов</param>
        /// <returns>Выборка организаций</returns>
        IEnumerable<Customer> SearchActive(string like, ICollection<int> accessibleIds);

        /// <summary>Получение запрошенного количества организаций, начиная с указанного индекса</summary>
        /// <param name="like">Условие поиска</param>
        /// <param name="count">Кол-во элементов</param>
        /// <param name="offset">Индекс первого элемента</param>
        /// <returns>Выборка организаций</returns>
        IEnumerable<Customer> List(string like, int count, int offset);

        /// <summary>
        /// Кол-во результатов выборки
        /// </summary>
        /// <param name="like">Условие поиска</param>
        /// <returns>Кол-во результатов</returns>
        int Count(string like);

        /// <summary>Возвращает клиента по Id</summary>
        Customer GetById(int id);

        /// <summary>Возвращает список клиентов</summary>
        /// <returns>Список клиентов</returns>
        List<Customer> GetAll();


        /// <summary>Добавление нового клиента</summary>
        /// <param name="customer">Информация о клиенте</param>
        /// <returns>Ответ</returns>
        Customer Add(Customer customer);

        /// <summary>Обновление клиента</summary>
        /// <param name="customer">Информация о клиенте</param>
        /// <returns>Ответ</returns>
        bool Update(Customer customer);

        /// <summary>
        /// Обновляет тип аутентификации клиента
        /// </summary>
        /// <param name="id">Id клиента</param>
        /// <param name="type">Тип аутентификации. После обновления NULL сбрасывает значение аутентификации на значение родительского клиента или дефолтное, если родитель отсутствует.</param>
        bool UpdateAuthType(int id, CustomerAuthType? type);

        /// <summary>Удаление клиента</summary>
        /// <param name="id">id клиента</param>
        /// <returns>Ответ</returns>
        bool Delete(int id);

        /// <summary>
        /// Проверки на существование клиента
        /// </summary>
        /// <param name="company">Название компании для поиска</param>
        /// <param name="id">Идентификатор существуещей компании</param>
        /// <returns>Есть ли компания в системе</returns>
        bool IsExists(string company, int? id = null);

        /// <summary>
        /// Подсчет количества ролей по клиентам
        /// </summary>
        /// <param name="customerIds">Список клиентов</param>
        /// <returns>Сгруппированный по клиентам список ролей</returns>
        IEnumerable<CounterContainer<int>> RolesCount(ICollection<int> customerIds);

        /// <summary>
        /// Подсчет количества пользователей по клиентам
        /// </summary>
        /// <param name="customerIds">Список клиентов</param>
        /// <returns>Сгруппированный по клиентам список пользователей</returns>
        IEnumerable<CounterContainer<int>> UsersCount(ICollection<int> customerIds);

        /// <summary>
        /// Получить дочерних клиентов
        /// </summary>
        /// <param name="customerId">ID клиента</param>
        /// <returns>Список дочерних клиентов</returns>
        IEnumerable<Customer> GetChild(int customerId);

        /// <summary>
        /// Получить полный список дочерних клиентов клиентов
        /// </summary>
        /// <param name="customerId">ID клиента</param>
        /// <returns>Список дочерних клиентов</returns>
        IEnumerable<Customer> GetFullChild(int customerId);

        /// <summary>Устанавливает значения для родительского клиента</summary>
        /// <param name="customerId">ID клиента</param>
        /// <param name="set">Установить или удалить значения</param>
        void SetParentSettings(int customerId, bool set);

        /// <summary>Изменить родительского клиента для группы клиентов</summary>
        /// <param name="newParent">Новый родитель</param>
        /// <param name="ids">ID клиентов, которым нужно поменять родителя</param>
        void ChangeParent(int? newParent, ICollection<int> ids);

        /// <summary>И сменить владельца</summary>
        /// <param name="customerId">Id клиента.</param>
        /// <param name="ownerId">Id нового владельца.</param>
        void ChangeOwner(int customerId, long? ownerId);
    }
}
