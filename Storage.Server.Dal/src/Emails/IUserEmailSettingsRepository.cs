using System.Collections.Generic;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

/// <summary>
/// Mailbox settings per user; GetByEmailId takes a list despite its singular name.
/// </summary>
public interface IUserEmailSettingsRepository
{
    /// <summary>
    /// Сохранение настроек почтового ящика пользователя
    /// </summary>
    /// <param name="item">Запись</param>
    /// <returns></returns>
    UserEmailSettings Save(UserEmailSettings item);

    /// <summary>
    /// Полчение настроек почтовых ящиков пользователя
    /// </summary>
    /// <param name="userId">Владелец</param>
    /// <returns>Настройки почтовых ящиков пользователя</returns>
    List<UserEmailSettings> GetByUser(long userId);
    
    /// <summary>
    /// Полчение настроек почтовых ящиков по их идентификаторам
    /// </summary>
    /// <param name="emailIds">Идентификаторы почтовых ящиков</param>
    /// <returns>Настройки почтовых ящиков</returns>
    List<UserEmailSettings> GetByEmailId(List<long> emailIds);
}
