using System.Collections.Generic;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Exceptions from a recurring series, grouped by the recurring id.
/// </summary>
public interface IEventExceptionRepository
{
    /// <summary>
    /// Сохранение исключения из череды повторяющихся событий.
    /// </summary>
    /// <param name="item">Исключение из череды повторяющихся событий.</param>
    /// <param name="session"></param>
    /// <returns>Исключение из череды повторяющихся событий.</returns>
    EventException Save(EventException item, ISessionContext? session = null);
    
    /// <summary>
    /// Batch save; options choose which fields are written, as with EventExceptionSaveOptions.
    /// </summary>
    void Save(List<EventException> items, EventExceptionSaveOptions options, ISessionContext? session = null);
    
    List<EventException> GetByRecurringIds(List<long> ids, ISessionContext? session = null);
    
    /// <summary>
    /// Deletes every exception of the recurring series, unlike DeleteItem which removes one.
    /// </summary>
    void Delete(long recurringId, ISessionContext? session = null);

    /// <summary>
    /// Удаление исключения
    /// </summary>
    /// <param name="id">Идентификатор</param>
    /// <param name="session">Сессия</param>
    void DeleteItem(long id, ISessionContext? session = null);
}
