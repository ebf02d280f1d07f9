using Storage.Server.Contracts;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Lookups of user mailboxes; useCache set to true may return cached data.
/// </summary>
public interface IUserEmailService
{
    /// <summary>
    /// from, when given, narrows which mailbox is returned; it may be null.
    /// </summary>
    UserEmail GetDefaultEmail(User user, ISessionContext sessionContext, string? from = null);
    /// <summary>
    /// Получить ящик указанного пользователя
    /// </summary>
    /// <param name="userEmailId">id ящика</param>
    /// <returns>ящик</returns>
    UserEmail GetUserEmail(long userEmailId);

    /// <summary>
    /// Mailboxes shared with the user, which are not the user's own.
    /// </summary>
    List<UserEmail> GetSharedEmails(User user);
    List<UserEmail> GetUserEmails(User user, bool useCache = false);
    /// <summary>
    /// Gets the credentials of the user's own mailbox only.
    /// </summary>
    UserEmailCredentials GetOwnCredentials(long userEmailId, User user);
    /// <summary>
    /// Получить список ящиков по списку ids
    /// </summary>
    /// <param name="ids">список к-х нужно получить</param>
    /// <param name="useCache">Использовать ли кеш при получении почтового ящика?</param>
    List<UserEmail> GetUsersEmails(List<long> ids, bool useCache = false);
    /// <summary>
    /// Поиск ящика по его email
    /// </summary>
    /// <param name="email"></param>
    /// <returns></returns>
    List<UserEmail> GetUserEmails(string email);

    /// <summary>
    /// Поиск ящиков по колекции email
    /// </summary>
    /// <param name="emails"></param>
    /// <returns></returns>
    ILookup<string, UserEmail> GetUserEmails(IReadOnlyCollection<string> emails);

    /// <summary>
    /// GetEmail and GetUserEmail both take an id and differ only in implementation.
    /// </summary>
    UserEmail GetEmail(long id);

    /// <summary>
    /// Two overloads: one takes a mailbox id and the other an already loaded mailbox, which avoids
    /// loading it again.
    /// </summary>
    bool HasRightsToEmail(long userEmailId, User user, AccessType accessType = AccessType.None);
    bool HasRightsToEmail(UserEmail userEmail, User user, AccessType accessType = AccessType.None);

    /// <summary>
    /// Удаление личного почтового ящика
    /// Если имеется хоть одно соединение - выброс исключения EmailCanNotDeleteExistsConnectionException
    /// </summary>
    /// <param name="user">user</param>
    void DeleteUserEmail(long id, User user);
}
