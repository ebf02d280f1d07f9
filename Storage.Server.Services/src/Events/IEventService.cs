/*
 * Declares the event service contract and the NotifyChannels flags it uses to choose notification
 * channels. Reads return EventDataModel lists, and most changes take the acting User or an
 * ISessionContext from the caller. The lower-level calendar steps for master events, recurrences
 * and attendance take an EventModificationSession, the type that CreateSession builds from a
 * session context, NotifyChannels flags, an owner and a source type. A master event is passed as
 * an EventDetail when it is created or updated, and by string uid when it is deleted or cancelled.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Events.Entities;
using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Events
{
    /// <summary>
    /// Flags enum: values combine with bitwise OR, so one value can request several channels at
    /// once.
    /// </summary>
    [Flags]
    public enum NotifyChannels
    {
        /// <summary>
        /// Zero stands for no channel, and Enum.HasFlag(None) is true for every value, so test for
        /// None by equality.
        /// </summary>
        None    = 0b00,
        Email   = 0b01,
        /// <summary>Channels of another version used by EventService (004 Events): in-app notification, the Outlook
        /// integration and chat stickers; new bits. All is every channel.</summary>
        InAppNotification = 0b0010,
        Outlook = 0b0100,
        Stickers = 0b1000,
        /// <summary>
        /// All is 0b1111 (15): Email 1 + InAppNotification 2 + Outlook 4 + Stickers 8.
        /// </summary>
        All = Email | InAppNotification | Outlook | Stickers
    }

    public interface IEventService
    {
        List<IsBusyResponseItem> CheckIsBusy(IsBusyRequest request);

        /// <summary>
        /// Takes only an event id, with no User to check rights against.
        /// </summary>
        EventDataModel GetSingleEventWithoutRights(long eventId);

        /// <summary>
        /// There is no User parameter here, and omitting checkRights passes false.
        /// </summary>
        List<EventDataModel> GetEvents(EventDataRequest request, bool checkRights = false);

        void ChangeCalendar(long calendarId, long eventId, User user);

        void ChangeOwner(long userId, long eventId, User user);

        /// <summary>
        /// Omitting accessType passes default(AccessType), the zero value of that enum.
        /// </summary>
        bool HasRights(long eventId, User user, AccessType accessType = default);

        EventException AddException(EventExceptionModel data, User user);

        /// <summary>
        /// Get, GetCategories and GetMaterials all take the same GetEventRequest type.
        /// </summary>
        List<EventDataModel> Get(GetEventRequest request);

        List<EventDataModel> Search(SearchEventsRequest request);

        void CopyPattern(User user);

        List<EventCategoryDataModel> GetCategories(GetEventRequest request);

        EventCategoryDataModel SaveCategory(EventCategory category);

        /// <summary>
        /// Сохраняет данные о событии
        /// </summary>
        [Obsolete]
        EventDataModel Save(SaveEventRequest request);
        /// <summary>
        /// Counterpart of the Obsolete Save above: it takes a SaveEventDetailRequest and returns
        /// the EventDetail entity rather than an EventDataModel.
        /// </summary>
        EventDetail Save(SaveEventDetailRequest request);

        /// <summary>
        /// Полностью удаляет событие
        /// </summary>
        void Delete(long eventId, User user, ISessionContext dbContext);

        /// <summary>
        /// Отменяет событие с рассылкой уведомлений
        /// </summary>
        void Cancel(long eventId, DateTime? recurrenceId, User user, ISessionContext dbContext);

        /// <summary>
        /// Addressed by detail id rather than event id; newStartUtc may be null, and invites are
        /// requested unless sendInvites is passed as false.
        /// </summary>
        EventDataModel Restore(long detailId, DateTime? newStartUtc, User user, ISessionContext dbContext, bool sendInvites = true);

        /// <summary>
        /// Повторно рассылает приглашения на событие
        /// </summary>
        void ResendInvitations(long eventId, long? contactId, User user, ISessionContext dbContext);

        /// <summary>
        /// Удаляет категорию событий
        /// </summary>
        void DeleteCategory(long id, User user);

        /// <summary>
        /// AddMaterial and RemoveMaterial both take the same AddEventMaterialModelRequest type.
        /// </summary>
        void AddMaterial(AddEventMaterialModelRequest request);

        void RemoveMaterial(AddEventMaterialModelRequest request);

        List<DocumentDataModel> GetMaterials(GetEventRequest request);

        /// <summary>
        /// Сохраняет данные об участии в событии
        /// </summary>
        EventAttending SaveAttending(EventDetail eventDetail, long contactId, EventAttending attending, EventModificationSession session);

        /// <summary>
        /// Выставляет ICalendar данные для нового master события.
        /// </summary>
        void CreateMasterEvent(EventDetail master, EventModificationSession session);

        /// <summary>
        /// Receives the detail in both its new and its prior state and reports the outcome as a
        /// bool.
        /// </summary>
        bool UpdateMasterEvent(EventDetail master, EventDetail prev, EventModificationSession session);

        /// <summary>
        /// Addresses the master by its string uid rather than by an EventDetail.
        /// </summary>
        void DeleteMasterEvent(string uid, EventModificationSession session);

        /// <summary>
        /// Also addressed by uid; sequence may be null.
        /// </summary>
        void CancelMasterEvent(string uid, int? sequence, EventModificationSession session);

        /// <summary>
        /// Выставляет ICalendar данные для нового recurrence изменения захватывая все связанные события.
        /// </summary>
        void CreateEventRecurrence(EventDetail master, EventDetail recurrence, EventModificationSession session);

        /// <summary>
        /// Same shape as UpdateMasterEvent, applied to a single recurrence detail and its prior
        /// state.
        /// </summary>
        bool UpdateEventRecurrence(EventDetail recurrence, EventDetail prev, EventModificationSession session);

        /// <summary>
        /// Takes the list of existing details together with the recurrenceId that selects the
        /// occurrence; hardDelete defaults to true.
        /// </summary>
        void DeleteEventRecurrence(List<EventDetail> existed, DateTime recurrenceId, EventModificationSession session, bool hardDelete = true);

        /// <summary>
        /// Cancels by uid and recurrenceId with an optional sequence, in the same way as
        /// CancelMasterEvent.
        /// </summary>
        void CancelEventRecurrence(string uid, DateTime recurrenceId, int? sequence, EventModificationSession session);

        /// <summary>
        /// Builds the EventModificationSession that SaveAttending and the master and recurrence
        /// methods take; notifies may combine flags, for example Email | Outlook is 5, and modifier
        /// defaults to null.
        /// </summary>
        EventModificationSession CreateSession(ISessionContext dbContext, NotifyChannels notifies, User eventOwner, EventSourceType sourceType, User modifier = null);
        
        /// <summary>
        /// Takes a plain ISessionContext rather than an EventModificationSession.
        /// </summary>
        EventActorSession CreateEventActorSession(User interactiveUser, EventDetail interactiveEvent, ISessionContext sessionContext);

        /// <summary>
        /// Returns the resulting EventAttending; startDate may be null.
        /// </summary>
        EventAttending SetAttendingStatus(long eventId,
            EventActionRange actionRange,
            DateTime? startDate,
            User currentUser,
            AttendingType status,
            string description,
            ISessionContext dbContext);
    }
}
