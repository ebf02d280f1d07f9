using System.Collections.Generic;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Overrides of single recurrence instances, grouped by recurring id. The session is optional on
/// every member.
/// </summary>
public interface IEventExceptionRepository
{
    /// <summary>
    /// Сохраняет переопределение
    /// </summary>
    /// <param name="item">Данные для вставки</param>
    /// <param name="session"></param>
    EventException Save(EventException item, ISessionContext session = null);
    
    /// <summary>
    /// Сохраняет список переопределений
    /// </summary>
    /// <param name="items">Список переопределений для сохранения</param>
    /// <param name="options">Флаги сохранения</param>
    /// <param name="session"></param>
    void Save(List<EventException> items, EventExceptionSaveOptions options, ISessionContext session = null);

    /// <summary>
    /// Получить все переопределения для указанных повторений
    /// </summary>
    /// <param name="ids">Id повторений</param>
    /// <param name="session"></param>
    List<EventException> GetByRecurringIds(List<long> ids, ISessionContext session = null);

    /// <summary>
    /// Удаляет переопределения указанных повторений
    /// </summary>
    /// <param name="recurringId">Id повторений</param>
    /// <param name="session"></param>
    void Delete(long recurringId, ISessionContext session = null);

    /// <summary>
    /// Удаление переопределения события по id
    /// </summary>
    /// <param name="id"></param>
    /// <param name="session"></param>
    void DeleteItem(long id, ISessionContext session = null);
}
