using System.Collections.Generic;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Сервис для работы с отложенными письмами (snooze)
/// </summary>
public interface IEmailMessageSnoozeService
{
    /// <summary>
    /// Получить список активных отложенных писем для пользователя
    /// </summary>
    List<EmailMessageSnooze> GetSnoozesByUser(long userEmailId, User contextUser);

    /// <summary>
    /// Отложить письмо
    /// </summary>
    void Snooze(EmailMessageSnoozeRequest request, User contextUser);

    /// <summary>
    /// Вернуть письмо из отложенных (отменить отложение)
    /// </summary>
    void Unsnooze(long messageId, User contextUser);
}
