using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Main calendar storage: event details, participants, materials, customizations and status
/// updates.
/// </summary>
public partial interface IEventRepository
{
    /// <summary>
    /// Deleted-event records for one uid in a calendar; a list, since one uid may be deleted more
    /// than once.
    /// </summary>
    List<EventDeletedData> GetDeletedEvent(long calendarId, string uid);
    /// <summary>
    /// Without a time, all deleted events of the calendar are returned; with one, the query is
    /// narrowed by it.
    /// </summary>
    List<EventDeletedData> GetDeletedEvents(long calendarId, DateTime? time = null);
    /// <summary>
    /// Participants are attached to an event detail id, not to the event id.
    /// </summary>
    void InsertParticipants(long eventDetailId, List<EventParticipant> participants, ISessionContext? sessionContext = null);
    /// <summary>
    /// Updates existing participant rows; new participants go through InsertParticipants.
    /// </summary>
    void UpdateParticipants(List<EventParticipant> participants, ISessionContext? sessionContext = null);

    /// <summary>
    /// Получение детализации события
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="sessionContext"></param>
    /// <returns>Детализация события</returns>
    EventDetail GetEvent(long eventId, ISessionContext? sessionContext = null);
    
    /// <summary>
    /// Получение детализации событий с одинаковым uid, кроме <see cref="EventSourceType.Lamodata"/>
    /// </summary>
    /// <param name="uid">UID события</param>
    /// <param name="sessionContext"></param>
    /// <returns>Детализация события</returns>
    List<EventDetail> GetEventsByUid(string uid, ISessionContext? sessionContext = null);

    /// <summary>
    /// Выборка записей <see cref="Event"/> по UID не учитвая <see cref="EventSourceType.Lamodata"/>. Не использовать
    /// </summary>
    /// <returns>Идентификатор записи календаря <see cref="Event"/></returns>
    [Obsolete("Выборка по UID может вернуть несколько событий")]
    long Get(string uid, long ownerId, ISessionContext? sessionContext = null);

    /// <summary>
    /// Checks by external id alone, across all owners, while GetByExternalId is scoped to one
    /// owner.
    /// </summary>
    bool IsExists(string externalId);

    /// <summary>
    /// External id is the id the event has in the source system it was imported from.
    /// </summary>
    EventDetail GetByExternalId(string externalId, long ownerId, ISessionContext? sessionContext = null);

    /// <summary>
    /// Выборка записей <see cref="EventDetail"/> по каналу синхронизации по заданному окну дат.
    /// Используется для инкрементального импорта: оконный запрос с пагинацией по id.
    /// </summary>
    /// <param name="ownerId">Идентификатор владельца событий</param>
    /// <param name="calendarId">Идентификатор каталога событий</param>
    /// <param name="source">Информационная система, из которой пришло событие</param>
    /// <param name="startUtc">Левая граница окна UTC (включительно)</param>
    /// <param name="endUtc">Правая граница окна UTC (исключительно)</param>
    /// <param name="sessionContext">Сессия БД</param>
    /// <returns>Детализации событий с непустым ExternalId интересующего канала и пересекающие окно дат</returns>
    IReadOnlyCollection<EventDetail> GetBySourceAndWindow(long ownerId, long calendarId, EventSourceType source, DateTime startUtc, DateTime endUtc, ISessionContext? sessionContext = null);

    /// <summary>
    /// Загрузка событий по критериям
    /// </summary>
    /// <param name="request">Критерии выборки</param>
    /// <param name="sessionContext">Сессия</param>
    /// <returns>Список событий календаря в детализации</returns>
    [Obsolete]
    List<Event> Get(EventDataRequest request, ISessionContext? sessionContext = null);
    
    /// <summary>
    /// Replacement for the obsolete Get with the same request; here the session context is
    /// required.
    /// </summary>
    List<EventDetail> GetEvents(EventDataRequest request, ISessionContext sessionContext);
    
    /// <summary>
    /// Recurring events matching the request; runs without a session context.
    /// </summary>
    List<EventDetail> GetRecurring(EventDataRequest request);
    
    /// <summary>
    /// Takes an int user id, while the rest of the API uses long ids.
    /// </summary>
    List<EventCategory> GetCategories(int userId);
    
    EventCustomization SaveCustomization(EventCustomization customization, ISessionContext? sessionContext = null);
    /// <summary>
    /// Customizations of the given events for one user only.
    /// </summary>
    List<EventCustomization> GetCustomizations(List<long> eventIds, long userId);

    void Delete(long id, ISessionContext? sessionContext = null);
    
    /// <summary>
    /// Deletes by recurring id, so every event of the series is affected.
    /// </summary>
    void DeleteRecurring(long recurringId, ISessionContext? sessionContext = null);

    /// <summary>
    /// Очистка календаря
    /// </summary>
    /// <param name="id">Идентификатор календаря</param>
    /// <param name="sessionContext"></param>
    void ClearCalendar(long id, ISessionContext sessionContext);

    /// <summary>
    /// Сохранение детализации события
    /// </summary>
    /// <param name="data">Событие</param>
    /// <returns>Событие</returns>
    EventDetail Save(EventDetail data, ISessionContext? sessionContext = null);

    /// <summary>
    /// Прикрепление существующего документа к событию
    /// </summary>
    /// <param name="documentId">Идентификатор документа</param>
    /// <param name="eventId">Идентификатор события</param>
    void AddMaterial(long documentId, long eventId, ISessionContext? sessionContext = null);

    /// <summary>
    /// Открепление документа от события
    /// </summary>
    /// <param name="documentId">Идентификатор документа</param>
    /// <param name="eventId">Идентификатор события</param>
    bool DeleteMaterial(long documentId, long eventId);

    /// <summary>
    /// Replaces the uid of an event; invite and deleted-event lookups key on uid.
    /// </summary>
    void UpdateUid(long id, string uid);
    
    /// <summary>
    /// Keeps the has-material flag in step with AddMaterial and DeleteMaterial.
    /// </summary>
    void UpdateHasMaterial( long eventId, bool hasMaterial, ISessionContext? sessionContext = null);

    /// <summary>
    /// Sets one notifications presence value for every listed event.
    /// </summary>
    void UpdateNotificationsPresence(List<long> ids, NotificationsPresence presence, ISessionContext? context = null);

    /// <summary>
    /// Загрузка информации о документах, связанных с событием
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="sessionContext">Сессия</param>
    /// <returns>Идентификаторы документов</returns>
    List<long> GetMaterials(long eventId, ISessionContext sessionContext);
    
    /// <summary>
    /// Only participants of the given entity type whose ids are listed are removed from the event.
    /// </summary>
    void RemoveParticipants(long eventId, List<long> ids, EntityTypes entityTypes, ISessionContext? sessionContext = null);

    /// <summary>
    /// Получение списка участников события
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="sessionContext"></param>
    /// <returns>Список информации об участниках события</returns>
    List<EventParticipant> GetParticipants(long eventId, ISessionContext? sessionContext = null);
    
    /// <summary>
    /// Получение списка участников события
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="sessionContext"></param>
    /// <returns>Список информации об участниках события</returns>
    List<EventParticipantInfo> GetParticipantsInfo(long eventId, ISessionContext? sessionContext = null);

    /// <summary>
    /// Получение списка участников событий по датам
    /// </summary>
    /// <param name="eventIds">Идентификаторы событий</param>
    /// <param name="contactId">Контакт</param>
    /// <param name="sessionContext"></param>
    /// <returns>Список информации об участниках события</returns>
    List<EventParticipant> GetParticipants(List<long> eventIds, long contactId, ISessionContext? sessionContext = null);

    /// <summary>
    /// Получение участников с заданными контактами. Используется для получения владельцев календарей указанных контактов.
    /// </summary>
    /// <param name="contactIds">Идентификаторы контактов.</param>
    /// <returns>Участники событий.</returns>
    List<EventParticipant> GetParticipants(List<long> contactIds);

    /// <summary>
    /// Moves the event to another calendar; ChangeOwner also sets the owner.
    /// </summary>
    void ChangeCalendar(long calendarId, long eventId);
    
    /// <summary>
    /// Changes calendar and owner in one call, so both stay consistent.
    /// </summary>
    void ChangeOwner(long calendarId, long eventId, long ownerId);

    /// <summary>
    /// Получение участника события по его идентификатору
    /// </summary>
    /// <param name="id">Идентификатор участника события</param>
    /// <param name="sessionContext"></param>
    /// <returns>Информация об участнике события</returns>
    EventParticipant GetParticipant(long id, ISessionContext? sessionContext = null);
    
    /// <summary>
    /// Repoints participant rows from contact id to newId, e.g. when contacts are merged.
    /// </summary>
    void UpdateParticipantContacts(long id, long newId);

    /// <summary>
    /// Получение детализации событий по UID не учитвая <see cref="EventSourceType.Lamodata"/>
    /// </summary>
    /// <returns>Детализации событий</returns>
    List<EventDetail> GetEvent(string uid, long ownerId, ISessionContext sessionContext);
    
    /// <summary>
    /// Получение списка событий календаря
    /// </summary>
    /// <param name="calendarId">Идентификатор календаря</param>
    /// <returns>Список событий календаря</returns>
    List<EventDetail> GetCalendarItems(long calendarId);

    /// <summary>
    /// Сохранение времени события
    /// </summary>
    /// <param name="data">Событие</param>
    /// <param name="sessionContext"></param>
    void SaveTime(EventDetail data, ISessionContext? sessionContext = null);

    /// <summary>
    /// Removes the event's links only for the listed owners.
    /// </summary>
    void DeleteEventLinks(long eventId, List<long> ownerIds, ISessionContext sessionContext);

    /// <summary>
    /// Requires a session, unlike GetMaterials' result count, so it can join an open session.
    /// </summary>
    bool HasMaterials(long eventId, ISessionContext sessionContext);

    /// <summary>
    /// Получение коротких детализаций событий по владельцу
    /// </summary>
    List<EventDetailShortInfo> GetShortEventDetails(long calendarId, long userId, long offset, int pageSize, ISessionContext? sessionContext = null);

    /// <summary>
    /// Изменение статуса события
    /// </summary>
    /// <param name="detailId">Идентификатор детализации события</param>
    /// <param name="status">Новый статус</param>
    /// <param name="cancelledAt">Дата отмены</param>
    /// <param name="ctx">Сессия</param>
    /// <returns>Детализация события после обновления</returns>
    EventDetail UpdateEventState(long detailId, EventStatus status, DateTime? cancelledAt, bool updateDate, DateTime? newDate, ISessionContext ctx, string? newUid = null);

    /// <summary>
    /// Обновление статуса отправки ответа на событие
    /// </summary>
    /// <param name="eventDetail">Событие. Используются поля EventId и ResponseSendStatus</param>
    /// <param name="fields">Поля события для сохранения</param>
    /// <param name="ctx">Сессия</param>
    void UpdateResponseStatus(EventDetail eventDetail, EventFields fields, ISessionContext ctx);

    /// <summary>
    /// Обновление статуса отправки уведомления получателям
    /// </summary>
    /// <param name="status">Статус</param>
    /// <param name="dt">Время события с позиции отправителя</param>
    /// <param name="participants">Получатели уведомления</param>
    /// <param name="ctx">Сессия</param>
    void UpdateParticipantNotifyStatus(EventNotifySendStatus status, DateTime dt, List<long> participants, ISessionContext ctx);
}

/// <summary>
/// Flag set of response fields to write in UpdateResponseStatus.
/// </summary>
[Flags]
public enum EventFields
{
    /// <summary>
    /// Zero, so HasFlag always reports it set and it cannot be told apart from an empty set.
    /// </summary>
    ResponseTimestamp = 0,
    /// <summary>
    /// Powers of two combine, e.g. ResponseSendStatus | ResponseSendStatusTimestamp = 3.
    /// </summary>
    ResponseSendStatus = 1,
    ResponseSendStatusTimestamp = 2,
    /// <summary>The send status; the same as ResponseSendStatus.</summary>
    ResponseStatus = ResponseSendStatus,
}
