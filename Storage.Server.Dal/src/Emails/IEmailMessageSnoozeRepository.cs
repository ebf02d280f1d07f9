using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails;

/// <summary>
/// Репозиторий на хранение информации об отсроченных писем
/// </summary>
public interface IEmailMessageSnoozeRepository
{
    /// <summary>
    /// Проверяет, существует ли письмо, отложенное в "Отложенные" по его идентификатору
    /// </summary>
    /// <param name="messageId">Идентификатор письма в таблице <see cref="EmailMessage"/></param>
    bool ExistsSnooze(long messageId);

    /// <summary>
    /// Возвращает информацию об отложенном письме по его идентификатору
    /// </summary>
    /// <param name="messageId">Идентификатор письма в таблице <see cref="EmailMessage"/></param>
    EmailMessageSnooze GetSnooze(long messageId);

    /// <summary>
    /// Возвращает информацию об отложенных письмах <paramref name="messageIds"/>
    /// </summary>
    List<EmailMessageSnooze> GetSnoozes(List<long> messageIds);

    /// <summary>
    /// Возвращает истекшие отложенные письма
    /// </summary>
    /// <param name="nowUtc">Текущая дата UTC</param>
    /// <param name="lastTime">Предыдущая обработанная дата</param>
    /// <param name="lastId">Последний обработанный идентификатор</param>
    /// <param name="limit">Максимальное количество записей в выборке</param>
    List<EmailMessageSnooze> GetExpired(DateTime nowUtc, DateTime lastTime, long lastId, int limit);

    /// <summary>
    /// Обновляет информацию об отложенных письмах <paramref name="messageIds"/>
    /// </summary>
    void UpsertSnooze(List<long> messageIds, long originalFolderId, DateTime snoozeUntilUtc);

    /// <summary>
    /// Удаляет информацию о письме, отложенном в "Отложенные", по его идентификатору
    /// </summary>
    /// <param name="messageId">Идентификатор письма в таблице <see cref="EmailMessage"/></param>
    void DeleteSnooze(long messageId);
}
