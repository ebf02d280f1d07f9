using System.Collections.Generic;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Внутренние контр-предложения участников переносов приглашений
/// </summary>
public interface IEventCounterProposalRepository
{
    /// <summary>
    /// Проверяет наличие контр-предложения участника
    /// </summary>
    bool Exists(long eventId, long contactId, ISessionContext sessionContext);

    /// <summary>
    /// Контр-предложение участника
    /// </summary>
    EventCounter Get(long eventId, long contactId, ISessionContext sessionContext);

    /// <summary>
    /// Все контр-предложения события
    /// </summary>
    List<EventCounter> GetByEvent(long eventId, ISessionContext sessionContext);

    /// <summary>
    /// Контр-предложение по письму с переносом
    /// </summary>
    EventCounter GetByMessage(long messageId, ISessionContext sessionContext);

    /// <summary>
    /// Сохраняет контр-предложение участника
    /// </summary>
    void Upsert(EventCounter item, ISessionContext sessionContext);

    /// <summary>
    /// Обновляет статус контр-предложения участника
    /// </summary>
    void UpdateStatus(long eventId, long contactId, EventCounterStatus status, ISessionContext sessionContext);

    /// <summary>
    /// Переводит все остальные активные контр-предложения события в состояние отклонения
    /// </summary>
    void DeclineAllExcept(long eventId, long acceptedContactId, ISessionContext sessionContext);

    /// <summary>
    /// Удаляет все контр-предложения события
    /// </summary>
    void DeleteByEvent(long eventId, ISessionContext sessionContext);
}
