using System.Collections.Generic;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

/// <summary>
/// Mailbox accounts. An address can belong to several accounts, so address lookups return lists
/// unless a userId narrows them.
/// </summary>
public interface IUserEmailRepository
{
    List<UserEmail> GetAll();

    /// <summary>
    /// The session context is optional here and in the other lookups that accept it.
    /// </summary>
    UserEmail GetById(long id, ISessionContext sessionContext = null);

    List<UserEmail> GetByIds(List<long> ids, ISessionContext ctx = null);

    List<UserEmail> GetByUserId(long userId, ISessionContext sessionContext = null);

    List<UserEmail> GetByUserIds(List<long> ids, ISessionContext sessionContext = null);

    /// <summary>
    /// Scoped to one user, unlike GetAllByEmail, which returns every account with the address.
    /// </summary>
    UserEmail GetByEmail(string email, long userId);

    List<UserEmail> GetShortActiveEmails();

    UserEmail Save(UserEmail email);

    void Delete(long id);

    List<UserEmail> GetAllByEmail(string email);

    /// <summary>
    /// Возвращает все учётные записи, адрес которых входит в переданный список.
    /// </summary>
    /// <param name="emails">Адреса электронной почты, в том виде, в котором они хранятся в учётных записях.</param>
    List<UserEmail> GetAllByEmails(IReadOnlyCollection<string> emails);

    /// <summary>
    /// Возвращает идентификаторы учётных записей и их адреса почты по перечню адресов
    /// </summary>
    /// <param name="emails">Перечень адресов почты</param>
    List<(long Id, string Email)> GetIdsByEmails(List<string> emails);

    /// <summary>
    /// The session context is required here, unlike in the lookups.
    /// </summary>
    void UpdateConnectionStatus(UserEmailStatusHolder emailStatusHolder, ISessionContext sessionContext);
}
