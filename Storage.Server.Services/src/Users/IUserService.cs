using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Services.Entities;

namespace Storage.Server.Services.Users
{
    /// <summary>
    /// Сервис для работы с пользователями
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// Метод возвращает максимальную дату создания пользователя
        /// </summary>
        DateTime? GetMaxDate();

        /// <summary>
        /// Пробует найти пользователя по логину или email
        /// </summary>
        User TryFound(string login, string email = null, string phone = null);
        
        /// <summary>
        /// Проверяет, может ли user посмотреть информацию о currentUser
        /// </summary>
        bool CanAccess(User user, User currentUser, AccessType accessTypes);

        /// <summary>
        /// Обновить аватар пользователя
        /// </summary>
        void UpdateAvatar(User user, long? imageId);

        /// <summary>
        /// Обновить аватар пользователя
        /// </summary>
        void UpdateAvatar(long userId, long? imageId);

        /// <summary>
        /// Получение пользователя по email
        /// </summary>
        User GetByEmail(string email);

        /// <summary>
        /// Получить пользователей по логину или email
        /// </summary>
        ICollection<User> GetByLoginsOrEmails(ICollection<string> values);

        /// <summary>
        /// Получить пользователя по идентификатору
        /// </summary>
        User Get(long id, bool useCache = false);

        /// <summary>
        /// Получить пользователя по логину
        /// </summary>
        User Get(string login);

        /// <summary>
        /// Маппинг пользователя для отдачи текущему клиенту
        /// </summary>
        object Map(User user, bool isAuthorized, List<int> customerIds);

        /// <summary>
        /// Маппинг пользователя для отдачи текущему клиенту
        /// </summary>
        /// <param name="user">Модель пользователя для маппинга</param>
        /// <param name="flags">Флаги для получения дополнительной информации</param>
        /// <param name="customerIds">Клиенты</param>
        object Map(User user, MappingUserFlags flags, List<int> customerIds);

        /// <summary>
        /// Поиск юзеров с учетом ограничений безопасности
        /// </summary>
        /// <param name="request">request</param>
        List<object> Search(UserListConditions request, User currentUser);

        /// <summary>
        /// Сохранить пользователя в базу
        /// </summary>
        /// <param name="user">Пользователь</param>
        bool Save(User user);

        /// <summary>
        /// Обновить пользователя в базе
        /// </summary>
        /// <param name="user">Пользователь</param>
        bool Update(User user);

        /// <summary>
        /// Сохранить пользователя в базу
        /// </summary>
        /// <param name="user">Пользователь</param>
        Tuple<Contact, User> SaveUsers(User user);

        /// <summary>
        /// Сохранить пользователя администратором
        /// </summary>
        /// <param name="user">Пользователь</param>
        Tuple<Contact, User> SaveUsersByAdmin(User user);

        /// <summary>
        /// Обработка импортируемых пользователей
        /// </summary>
        /// <param name="users">Импортируемый пользователь</param>
        void NotifyImportedUsersCreated(IReadOnlyCollection<User> users);

        /// <summary>
        /// Получить пользователей по ids.
        /// </summary>
        /// <param name="ids">Идентификаторы пользователей</param>
        /// <param name="noCache">Не требуется кэширование</param>
        List<User> GetByIds(List<long> ids, bool noCache = false);

		/// <summary>
		/// Получить пользователя по контакту
		/// </summary>
		/// <param name="ids">Список id контактов</param>
		/// <param name="noCache">Не требуется кэширование</param>

		List<User> GetByContactIds(ICollection<long> ids, bool noCache = false);

        /// <summary>
        /// Получить список пользователей без привелегий
        /// </summary>
        /// <param name="request">Параметры запроса</param>
        /// <returns>Список пользователей</returns>
        List<ShortUser> GetUsers(GetUserRequest request);

        /// <summary>
        /// Маппинг пользователя в короткую модель без дополнительной информации
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="host">Хост для получения URL адреса загрузки аватара</param>
        ChatUserShort MapToShort(User user, string host);

        /// <summary>
        /// Маппинг пользователя в короткую модель без дополнительной информации
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="host">Хост для получения URL адреса загрузки аватара</param>
        /// <param name="withoutCustomerChildren">Пользователь без дочерних компаний</param>
        ChatUserShort MapToShort(User user, string host, bool withoutCustomerChildren);

		/// <summary>
		/// Сохранить пользователя в базу
		/// </summary>
		List<Contact> Save(List<Contact> items);

		/// <summary>
		/// Выполняет перемещение пользователя из одного customer в другой
		/// </summary>
		void ChangeCustomer(User user, int customerId);

		/// <summary>
		/// Обновить статус пользователя
		/// </summary>
		/// <param name="userId">Id пользователя</param>
		/// <param name="status">Состояние пользователя</param>
		void ChangeStatus(long userId, UserStatus status);

		/// <summary>
		/// Обновить статус пользователей
		/// </summary>
		/// <param name="userIds">Id пользователей</param>
		/// <param name="status">Состояние пользователя</param>
		void ChangeStatuses(ICollection<long> userIds, UserStatus status);

		/// <summary>
		/// Сброс кэша пользователя
		/// </summary>
		/// <param name="userId">Id пользователя</param>
		void ResetCache(long userId);
		/// <summary>
		/// Returns the users that match the conditions as User entities. It takes the same
		/// UserListConditions as Search but no current user, so it doesn't get the per-caller
		/// restrictions that Search's contract describes. Use Search when the result depends on who
		/// is asking.
		/// </summary>
		IEnumerable<User> Get(UserListConditions request);

        /// <summary>
        /// The culture comes before the user id here, while the other single-user methods take the
        /// user id first. Keep the argument order in mind at call sites, since swapping them does
        /// not compile only because the types differ.
        /// </summary>
        void UpdateCulture(string culture, long userId);
    }

    /// <summary>
    /// Each member is a separate bit (1, 2, 4), so they combine with bitwise OR: IsAuthorized |
    /// IsDocumentServer is 6. Default is 1 rather than 0, so an empty value of 0 matches no named
    /// member, and Default can be set alongside the other flags. A new member needs the next unused
    /// power of two (8) so it doesn't overlap an existing bit.
    /// </summary>
    [Flags]
    public enum MappingUserFlags
    {
        /// <summary>
        /// Стандартный маппинг
        /// </summary>
        Default = 1,
        /// <summary>
        /// Пользователь авторизован
        /// </summary>
        IsAuthorized = 2,
        /// <summary>
        /// Текущий пользователь является документ-сервером
        /// </summary>
        IsDocumentServer = 4,
        /// <summary>
        /// Полные данные пользователя, не краткие (UserService другой версии); новый флаг
        /// </summary>
        Includes = 8
    }
}
