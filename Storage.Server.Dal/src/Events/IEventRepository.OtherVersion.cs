using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Event storage: details, participants, materials, customizations and deletions. Most members take
/// an optional session context. GetLastModificationDateForShare requires a transactional one.
/// </summary>
public interface IEventRepository
{
    /// <summary>
    /// Получить данные об удаленных событиях и повторениях календаря
    /// </summary>
    /// <param name="calendarId">Id календаря</param>
    /// <param name="time">Время синхронизации</param>
    List<EventDeletedData> GetDeletedEvents(long calendarId, DateTime? time = null);

    /// <summary>
    /// Заполняет таблицу участниками из указанного списка
    /// </summary>
    void InsertParticipants(long eventDetailId, List<EventParticipant> participants, ISessionContext sessionContext = null);

    /// <summary>
    /// Загружает указанное событие из базы
    /// </summary>
    /// <param name="eventId">Id события</param>
    /// <param name="sessionContext"></param>
    EventDetail GetEvent(long eventId, ISessionContext sessionContext = null);

    /// <summary>
    /// Получить дату последнего изменения расписания события, к которому расшарен ресурс
    /// </summary>
    /// <param name="eventId">Id события</param>
    DateTime? GetLastModificationDateForShare(long eventId, ITransactionalSessionContext transaction);

    /// <summary>
    /// Получить события по UID
    /// </summary>
    List<EventDetail> GetEventsByUid(string uid, ISessionContext sessionContext = null);

    /// <summary>
    /// Выбирает id события по его UID
    /// </summary>
    /// <param name="uid">UID</param>
    /// <param name="ownerId">Id владельца</param>
    /// <param name="sessionContext"></param>
    [Obsolete("Выборка по UID может вернуть несколько событий")]
    long Get(string uid, long ownerId, ISessionContext sessionContext = null);

    /// <summary>
    /// Получить признак наличия события с указанным идентификатором.
    /// </summary>
    /// <param name="externalId">Внешний id события</param>
    /// <returns>Признак наличия события с указанным идентификатором.</returns>
    bool IsExists(string externalId);
    
    /// <summary>
    /// Возвращает одно событие по внешнему id и владельцу.
    /// </summary>
    /// <param name="externalId">Внешний идентификатор</param>
    /// <param name="ownerId">Идентификатор собственника календаря</param>
    /// <param name="sessionContext">Опциональный контекст сессии</param>
    EventDetail GetByExternalId(string externalId, long ownerId, ISessionContext sessionContext = null);
    
    /// <summary>
    /// Возвращает события данного календаря и источника в окне от <paramref name="startUtc"/> до <paramref name="endUtc"/>.
    /// </summary>
    IReadOnlyCollection<EventDetail> GetBySourceAndWindow(long ownerId, long calendarId,
        EventSourceType source, DateTime startUtc, DateTime endUtc, ISessionContext sessionContext = null);

    /// <summary>
    /// Выборка события по фильтрам
    /// </summary>
    /// <param name="request">Фильтры</param>
    /// <param name="sessionContext"></param>
    [Obsolete]
    List<Contracts.Events.Event> Get(EventDataRequest request, ISessionContext sessionContext = null);

    /// <summary>
    /// GetEvents по фильтрам
    /// </summary>
    /// <param name="request">Фильтры</param>
    /// <param name="sessionContext"></param>
    List<EventDetail> GetEvents(EventDataRequest request, ISessionContext sessionContext);

    /// <summary>
    /// GetRecurring по фильтрам
    /// </summary>
    /// <param name="request">Фильтры</param>
    List<EventDetail> GetRecurring(EventDataRequest request);

    /// <summary>
    /// Сохранят кастомизации событий для участников, которые не являются владельцем календаря
    /// </summary>
    /// <param name="customization">Кастомизация</param>
    /// <param name="sessionContext">Контекст сессии</param>
    /// <returns>Кастомизация</returns>
    EventCustomization SaveCustomization(EventCustomization customization, ISessionContext sessionContext = null);

    /// <summary>
    /// Получить кастомизации событий
    /// </summary>
    /// <param name="eventIds">Id событий</param>
    /// <param name="userId">Id пользователя</param>
    /// <returns>Список кастомизаций</returns>
    List<EventCustomization> GetCustomizations(List<long> eventIds, long userId);

    /// <summary>
    /// Удаляет событие
    /// </summary>
    /// <param name="id">Id события</param>
    /// <param name="sessionContext"></param>
    void Delete(long id, ISessionContext sessionContext = null);

    /// <summary>
    /// Удаляет повторение
    /// </summary>
    /// <param name="recurringId">Id повторения</param>
    /// <param name="sessionContext"></param>
    void DeleteRecurring(long recurringId, ISessionContext sessionContext = null);

    /// <summary>
    /// Clears a calendar's events. The session context is required here, unlike in Delete.
    /// </summary>
    void ClearCalendar(long id, ISessionContext sessionContext);

    /// <summary>
    /// Вставляет или обновляет данные события
    /// </summary>
    /// <param name="data">Данные для вставки</param>
    /// <param name="sessionContext"></param>
    EventDetail Save(EventDetail data, ISessionContext sessionContext = null);

    /// <summary>
    /// Добавляет записи в таблицу документов события
    /// </summary>
    /// <param name="documentId">Id документа</param>
    /// <param name="eventId">Id события</param>
    /// <param name="sessionContext"></param>
    void AddMaterial(long documentId, long eventId, ISessionContext sessionContext = null);

    /// <summary>
    /// Удаляет записи из таблицы документов события
    /// </summary>
    /// <param name="documentId">Id документа</param>
    /// <param name="eventId">Id события</param>
    bool DeleteMaterial(long documentId, long eventId);

    /// <summary>
    /// Обновляет UID события
    /// </summary>
    /// <param name="id">Id записи</param>
    /// <param name="uid">Новый id</param>
    void UpdateUid(long id, string uid);

    /// <summary>
    /// Обновляет поле HasMaterial
    /// </summary>
    /// <param name="eventId">Id события</param>
    /// <param name="hasMaterial">Есть\нет маетериалы</param>
    /// <param name="sessionContext"></param>
    void UpdateHasMaterial(long eventId, bool hasMaterial, ISessionContext sessionContext = null);

    /// <summary>
    /// Обновляет поле HasNotifications
    /// </summary>
    void UpdateNotificationsPresence(List<long> ids, NotificationsPresence presence, ISessionContext context = null);

    /// <summary>
    /// Получить документы, связанные с событием
    /// </summary>
    /// <param name="eventId">Id события</param>
    /// <param name="sessionContext"></param>
    List<long> GetMaterials(long eventId, ISessionContext sessionContext);

    /// <summary>
    /// Удаляет участников из таблицы участников события
    /// </summary>
    /// <param name="eventId">Id события</param>
    /// <param name="ids">Id участников</param>
    /// <param name="entityTypes">Условие удаления Id</param>
    /// <param name="sessionContext"></param>
    void RemoveParticipants(long eventId, List<long> ids, EntityTypes entityTypes, ISessionContext sessionContext = null);

    /// <summary>
    /// Выбирает участников события
    /// </summary>
    /// <param name="eventId">Id события</param>
    /// <param name="sessionContext"></param>
    List<EventParticipant> GetParticipants(long eventId, ISessionContext sessionContext = null);

    /// <summary>
    /// Выбирает участников события
    /// </summary>
    /// <returns>Список участников события</returns>
    List<EventParticipantInfo> GetParticipantsInfo(long eventId, ISessionContext sessionContext = null);

    /// <summary>
    /// Выбирает участников событий для указанного пользователя
    /// </summary>
    /// <param name="eventIds">Id событий</param>
    /// <param name="contactId">Id контакта</param>
    /// <param name="sessionContext"></param>
    List<EventParticipant> GetParticipants(List<long> eventIds, long contactId, ISessionContext sessionContext = null);

    /// <summary>
    /// Выбирает участников события по id контактов
    /// </summary>
    /// <param name="contactIds">Id контактов</param>
    List<EventParticipant> GetParticipants(List<long> contactIds);

    /// <summary>
    /// Переносит событие в указанный календарь
    /// </summary>
    void ChangeCalendar(long calendarId, long eventId);

    /// <summary>
    /// Обновляет id владельца
    /// </summary>
    void ChangeOwner(long calendarId, long eventId, long ownerId);

    /// <summary>
    /// Выбирает информацию об участнике
    /// </summary>
    /// <param name="id">Id записи участника</param>
    /// <param name="sessionContext"></param>
    EventParticipant GetParticipant(long id, ISessionContext sessionContext = null);

    /// <summary>
    /// Обновляет контактные данные участника
    /// </summary>
    /// <param name="id">Id записи участника</param>
    /// <param name="newId">Новый Id контакта</param>
    void UpdateParticipantContacts(long id, long newId);
    
    /// <summary>
    /// Получить события по UID и владельцу
    /// </summary>
    /// <param name="uid">UID события</param>
    /// <param name="ownerId">Id владельца события</param>
    /// <param name="sessionContext"></param>
    List<EventDetail> GetEvent(string uid, long ownerId, ISessionContext sessionContext);

    /// <summary>
    /// Has no session parameter, unlike most other reads in this repository.
    /// </summary>
    List<EventDetail> GetCalendarItems(long calendarId);

    /// <summary>
    /// Обновляет расписание события
    /// </summary>
    /// <param name="data">Данные для вставки</param>
    /// <param name="sessionContext"></param>
    void SaveTime(EventDetail data, ISessionContext sessionContext = null);

    /// <summary>
    /// Удаление всех записей для удаленного события
    /// </summary>
    void DeleteEventLinks(long eventId, List<long> ownerIds, ISessionContext sessionContext);

    /// <summary>
    /// Reports only whether materials exist. GetMaterials returns the document ids themselves.
    /// </summary>
    bool HasMaterials(long eventId, ISessionContext sessionContext);

    /// <summary>
    /// Запрос кратких сведений о событиях календаря постранично
    /// </summary>
    List<EventDetailShortInfo> GetShortEventDetails(long calendarId, long userId, long offset, int pageSize, ISessionContext sessionContext = null);

    /// <summary>
    /// Обновляет статус события и, при необходимости, время статуса и доп. информацию
    /// </summary>
    /// <param name="updateDate">True - дата будет обновлена, false - used cancelledAt</param>
    /// <param name="newDate">Дата обновления, если updateDate = true</param>
    /// <param name="detailId">Id для обновления</param>
    /// <param name="status">Статус</param>
    /// <param name="cancelledAt">Дата отмены</param>
    /// <param name="ctx">Транзакция</param>
    /// <param name="newUid">Новый uid для перенесенных событий</param>
    EventDetail UpdateEventState(long detailId, EventStatus status, DateTime? cancelledAt, bool updateDate, DateTime? newDate,
        ISessionContext ctx, string newUid = null);

    /// <summary>
    /// Обновить статус ответа для события
    /// </summary>
    void UpdateResponseStatus(EventDetail eventDetail, EventFields fields, ISessionContext ctx);

    /// <summary>
    /// Обновить статус отправки уведомлений для участников
    /// </summary>
    void UpdateParticipantNotifyStatus(EventNotifySendStatus status, DateTime dt, List<long> participants, ISessionContext ctx);
}
