using System.Collections.Generic;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Attendance status of contacts in events, keyed by event and contact.
/// </summary>
public interface IEventAttendingRepository
{
    /// <summary>
    /// Сохранение информации о статусе пользователя.
    /// </summary>
    /// <param name="item">Информация о статусе.</param>
    /// <param name="sessionContext"></param>
    /// <returns>Информация о статусе.</returns>
    EventAttending Save(EventAttending item, ISessionContext? sessionContext = null);

    /// <summary>
    /// Получение информации о статусах пользователей в событиях.
    /// </summary>
    /// <param name="ids">Идентификаторы событий.</param>
    /// <param name="contactId">Идентификатор контакта.</param>
    /// <param name="sessionContext"></param>
    /// <returns>Список информации о статусах.</returns>
    List<EventAttending> GetByEvents(List<long> ids, long? contactId, ISessionContext? sessionContext = null);

    /// <summary>
    /// Удаление информации о статусе.
    /// </summary>
    /// <param name="eventId">Идентификатор события.</param>
    void DeleteByEvent(long eventId);

    /// <summary>
    /// Removes one contact's status for an event, leaving other attendees.
    /// </summary>
    void DeleteByEventAndUser(long eventId, long contactId);
    /// <summary>
    /// Deletes by record id but also takes a contact id, so both identify the row.
    /// </summary>
    void Delete(long id, long contactId, ISessionContext? sessionContext = null);
}
