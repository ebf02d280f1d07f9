using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Snoozes are listed per mailbox, for the user in context.
/// </summary>
public interface IEmailMessageSnoozeService
{
    List<Contracts.Entities.Email.EmailMessageSnooze> GetSnoozesByUser(long userEmailId, User contextUser);

    /// <summary>
    /// Помечает сообщение как отложенное (snoozed). Перемещает письмо в папку snooze
    /// и устанавливает таймер возврата в папку назначения на mmail-сервере.
    /// </summary>
    void Snooze(EmailMessageSnoozeRequest request, User contextUser);

    /// <summary>
    /// Удаляет отложенное сообщение (unsnooze). Возвращает письмо в исходную папку
    /// и отменяет серверный таймер.
    /// </summary>
    void Unsnooze(long messageId, User contextUser);
}
