using System.Collections.Generic;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

/// <summary>
/// Per-mailbox settings, read either by owning user or by mailbox ids.
/// </summary>
public interface IUserEmailSettingsRepository
{
    /// <summary>
    /// Returns the saved settings.
    /// </summary>
    UserEmailSettings Save(UserEmailSettings item);

    /// <summary>
    /// Получает настройки для почтовых записей
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    /// <returns>Список Настроек</returns>
    List<UserEmailSettings> GetByUser(long userId);

    /// <summary>
    /// Получить настройки по Id почты
    /// </summary>
    /// <param name="emailIds">Id почт</param>
    /// <returns>Настройки</returns>
    List<UserEmailSettings> GetByEmailId(List<long> emailIds);
}
