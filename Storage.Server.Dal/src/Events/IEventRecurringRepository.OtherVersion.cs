using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Recurrence rules, one set per event. The options on Save choose a full save or a date-only save.
/// </summary>
public interface IEventRecurringRepository
{
    /// <summary>
    /// Получить правила повторения для заданного события
    /// </summary>
    /// <param name="eventId">Id события</param>
    /// <param name="sessionContext"></param>
    EventRecurring Get(long eventId, ISessionContext sessionContext = null);

    /// <summary>
    /// Сохранить правила повторения
    /// </summary>
    /// <param name="data">Правила</param>
    /// <param name="options">Параметры сохранения</param>
    /// <param name="sessionContext"></param>
    EventRecurring Save(EventRecurring data, SaveEventRecurringOptions options, ISessionContext sessionContext = null);
}
