using System.Collections.Generic;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

/// <summary>
/// Data access for user mailbox addresses; most reads take an optional session context so they can
/// join an ongoing session.
/// </summary>
public interface IUserEmailRepository
{
    /// <summary>
    /// Получение списка всех Электронных адресов
    /// </summary>
    /// <returns>Электронные адреса</returns>
    List<UserEmail> GetAll();
    
    /// <summary>
    /// Получение адреса электронной почты по его идентификатору
    /// </summary>
    /// <param name="id">Идентификатор</param>
    /// <param name="sessionContext"></param>
    /// <returns>Адрес электронной почты</returns>
    UserEmail GetById(long id, ISessionContext? sessionContext = null);
    
    /// <summary>
    /// Получение e-mail'ов по списку идентификаторов.
    /// </summary>
    List<UserEmail> GetByIds(List<long> ids, ISessionContext? ctx = null);

    /// <summary>
    /// Получение списка адресов электронной почты по идентификатору владельца
    /// </summary>
    /// <param name="userId">Идентификатор владельца</param>
    /// <param name="sessionContext"></param>
    /// <returns>Список адресов электронной почты</returns>
    List<UserEmail> GetByUserId(long userId, ISessionContext? sessionContext = null);

    /// <summary>
    /// Получение списка e-mail по идентификаторам их владельцев
    /// </summary>
    /// <param name="ids">Идентификаторы владельцев</param>
    /// <param name="sessionContext"></param>
    /// <returns>Список e-mail'ов</returns>
    List<UserEmail> GetByUserIds(List<long> ids, ISessionContext? sessionContext = null);

    /// <summary>
    /// Получение e-mail
    /// </summary>
    /// <param name="email">e-mail</param>
    /// <param name="userId">Идентификатор владельца</param>
    /// <returns>Результат</returns>
    UserEmail GetByEmail(string email, long userId);

    /// <summary>
    /// Returns a reduced set of active addresses; what "short" leaves out is set by the
    /// implementation.
    /// </summary>
    List<UserEmail> GetShortActiveEmails();

    /// <summary>
    /// Сохранение
    /// </summary>
    /// <param name="email">e-mail</param>
    /// <returns>e-mail</returns>
    UserEmail Save(UserEmail email);

    /// <summary>
    /// Удаление
    /// </summary>
    /// <param name="id">Идентификатор</param>
    void Delete(long id);

    /// <summary>
    /// Unlike GetByEmail, not narrowed to one owner, so the same address may come back for several
    /// users.
    /// </summary>
    List<UserEmail> GetAllByEmail(string email);

    /// <summary>
    /// Получение списка id и email по их списку.
    /// </summary>
    List<(long Id, string Email)> GetIdsByEmails(List<string> emails);

    /// <summary>
    /// Persists the connection status carried by the holder; the session context is required here,
    /// unlike the reads.
    /// </summary>
    void UpdateConnectionStatus(UserEmailStatusHolder emailStatusHolder, ISessionContext sessionContext);
}
