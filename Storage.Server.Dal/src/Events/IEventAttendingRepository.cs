using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Attendee responses to events. Hold the handle from LockResponse while reading and saving one
/// contact's response, and dispose it to give up the exclusive access.
/// </summary>
public interface IEventAttendingRepository
{
    /// <summary>
    /// Получить эксклюзивный доступ
    /// </summary>
    IDisposable LockResponse(long eventId, long contactId, ISessionContext sessionContext);

    /// <summary>
    /// Сохранить ответы участников
    /// </summary>
    /// <param name="item">Ответ</param>
    /// <param name="sessionContext"></param>
    EventAttending Save(EventAttending item, ISessionContext sessionContext = null);

    /// <summary>
    /// Загрузить ответы участников события
    /// </summary>
    /// <param name="ids">Список id событий</param>
    /// <param name="contactId">Id контакта (опционально)</param>
    /// <param name="sessionContext"></param>
    List<EventAttending> GetByEvents(List<long> ids, long? contactId, ISessionContext sessionContext = null);

    /// <summary>
    /// Удалаить все ответы по событию
    /// </summary>
    void DeleteByEvent(long eventId);

    /// <summary>
    /// Удалить все ответы на событие пользователя
    /// </summary>
    /// <param name="eventId">Id события</param>
    /// <param name="contactId">Id контакта</param>
    void DeleteByEventAndUser(long eventId, long contactId);

    /// <summary>
    /// Удаляет ответ пользователя
    /// </summary>
    /// <param name="id">Id ответа</param>
    /// <param name="contactId">Id контакта пользователя</param>
    /// <param name="sessionContext"></param>
    void Delete(long id, long contactId, ISessionContext sessionContext = null);
}
