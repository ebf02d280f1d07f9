using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entities;
using System;
using System.Collections.Generic;

namespace Storage.Server.Dal.Auth
{
    /// <summary>Интерфейс репозитория пользователей</summary>
    public interface IUserRepository
    {
        /// <summary>
        /// Получить максимальную дату, когда был сделан любой из пользователей
        /// </summary>
        DateTime? GetMaxDate();

        /// <summary>Получить список всех пользователей.</summary>
        /// <returns>The <see cref="List{T}"/>.</returns>
        List<long> GetAll();

        /// <summary>
        /// Получить упрощённых пользователей по их id клиентов.
        /// </summary>
        /// <param name="customerIds">Id клиентов.</param>
        /// <returns>Упрощённые модели пользователей.</returns>
        List<ShortUser> GetUsersByCustomers(ICollection<int> customerIds);

        /// <summary>
        /// Пытается найти пользователей в БД
        /// </summary>
        /// <param name="login">Данные для поиска</param>
        /// <param name="email">Email</param>
        /// <param name="phone">Номер телефона</param>
        /// <returns>Возвращает Id пользователя поиск по логину дает больше точности</returns>
        List<User> TryFound(string login, string email = null, string phone = null);

        /// <summary>
        /// Получить пользователей по Id
        /// </summary>
        /// <param name="ids">ID пользователей</param>
        List<User> GetByIds(ICollection<long> ids);

        /// <summary>
        /// Получить пользователей по Id без ролей.
        /// </summary>
        /// <param name="ids">ID пользователей.</param>
        List<User> GetByIdsWithoutRoles(ICollection<long> ids);

        /// <summary>Получить пользователя по внешнему ид</summary>
        /// <param name="id">external id</param>
        /// <returns>Модель пользователя</returns>
        User GetExternalId(string id);

        /// <summary>Возвращает список пользователей по их внешним id</summary>
        /// <param name="ids">Список id</param>
        /// <returns>Список пользователей</returns>
        ICollection<User> GetExternalIds(ICollection<string> ids);

        /// <summary>
        /// Получить пользователя по Id
        /// </summary>
        /// <param name="id">ID пользователя</param>
        /// <param name="sessionContext">Контекст транзакции</param>
        User Get(long id, ISessionContext sessionContext = null);

        /// <summary>Получить пользователя по логину</summary>
        /// <param name="login">Логин пользователя</param>
        /// <returns>Пользователь</returns>
        User Get(string login);

        /// <summary>Получить пользователя по email'у</summary>
        /// <param name="email">Email пользовтаеля</param>
        /// <returns>Пользователь</returns>
        User GetByEmail(string email);

        /// <summary>Получить пользователя по списку строк, среди которых могут быть почты и электронные почты</summary>
        /// <param name="values">Строки, среди которых может быть почта и электронная почта</param>
        /// <returns>Пользователь</returns>
        ICollection<User> GetByLoginsOrEmails(ICollection<string> values);

        /// <summary>Получить пользователя по телефонному номеру</summary>
        /// <param name="phone">Телефонный номер пользовтаеля</param>
        /// <returns>Пользователь</returns>
        User GetByPhone(string phone);

        /// <summary>Получить список по jid</summary>
        /// <param name="jids">Список Jid</param>
        /// <returns>Список пользователей</returns>
        List<User> GetByJids(ICollection<string> jids);

        /// <summary>Добавление нового Пользователя</summary>
        /// <param name="user">Информация о пользователе</param>
        /// <returns>Ответ</returns>
        bool Add(User user);

        /// <summary>Обновление пользователя</summary>
        /// <param name="user">Информация о пользователе</param>
        /// <returns>Ответ</returns>
        bool Update(User user);

        /// <summary>Изменить статус пользователя</summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="status">Статус</param>
        /// <returns>Результат обновления</returns>
        bool ChangeStatus(long userId, UserStatus status);

        /// <summary>
        /// Изменить статус для нескольких пользователей.
        /// Если <paramref name="userIds"/> пуст — метод ничего не делает и БД не дёргает.
        /// </summary>
        /// <param name="userIds">Id пользователей.</param>
        /// <param name="status">Статус.</param>
        void ChangeStatuses(ICollection<long> userIds, UserStatus status);

        /// <summary>Обновление пароля пользователя без проверки требований к паролю</summary>
        /// <param name="userId">Идентификатор пользователя</param>
        /// <param name="passwordHash">Хеш пароля в формате Argon2id/PBKDF2 (как возвращает IPasswordHasher.HashPassword)</param>
        void UpdatePassword(long userId, string passwordHash);

        /// <summary>Удаление пользователя по HashId</summary>
        /// <param name="id">Идентификато пользователя</param>
        /// <returns>Ответ</returns>
        bool Delete(long id);

        /// <summary>
        /// Возвращает данные пользователя по id контакта
        /// </summary>
        /// <param name="contactId">Id контакта</param>
        /// <returns>Данные пользователя</returns>
        User GetByContactId(long contactId);

        /// <summary>
        /// Возвращает данные пользователей по id контактов
        /// </summary>
        /// <param name="contactIds">Ids контактов</param>
        /// <returns>Данные пользователей</returns>
        List<User> GetByContactId(ICollection<long> contactIds);

        /// <summary>
        /// Возвращает данные пользователя по логину контакта
        /// </summary>
        /// <param name="login">Логин контакта</param>
        /// <returns>Данные пользователя</returns>
        User GetByContactLogin(string login);

        /// <summary>Получить список пользователей.</summary>
        /// <param name="request">Фильтры.</param>
        /// <returns>Список пользователей.</returns>
        ICollection<User> Get(UserListConditions request);

        /// <summary>Количество проецируемых пользователей.</summary>
        /// <param name="conditions">Фильтры.</param>
        /// <returns>Количество пользователей.</returns>
        int Count(UserListConditions conditions);

        /// <summary>
        /// Обновить аватарку пользователя.
        /// </summary>
        /// <param name="userId">Id пользователя.</param>
        /// <param name="imageId">Id аватарки.</param>
        void UpdateAvatar(long userId, long? imageId);

        /// <summary>
        /// Изменить организацию
        /// </summary>
        /// <param name="userIds">Id пользователя</param>
        /// <param name="customerId">Id новой организации</param>
        void ChangeCustomer(ICollection<long> userIds, int customerId);

        /// <summary>
        /// Получить пользователей по логинам
        /// </summary>
        /// <param name="logins">Список логинов пользователей</param>
        IEnumerable<User> GetByContactLogins(ICollection<string> logins);

        /// <summary>Получить идентификаторы пользователей, привязанных к ролям напрямую.</summary>
        /// <param name="roleIds">Идентификаторы ролей.</param>
        /// <param name="customerId">Идентификатор организации.</param>
        IEnumerable<long> GetUsersByRoles(ICollection<long> roleIds, int customerId);

        /// <summary>
        /// Получить пользователей для динамического пересчета счётчиков квот роли.
        /// </summary>
        IReadOnlyList<long> GetQuotaRoleUserPage(long roleId, bool allUsers, int customerId, long afterId, int limit);

        /// <summary>Обновление даты последнего входа.</summary>
        /// <param name="userId">Идентификатор пользователя.</param>
        /// <param name="date">Дата входа.</param>
        void UpdateLoginDate(long userId, DateTime? date);

        /// <summary>
        /// Обновить культуру пользователя
        /// </summary>
        /// <param name="culture">Культура</param>
        /// <param name="userId">Id пользователя</param>
        void UpdateCulture(string culture, long userId);
    }
}
