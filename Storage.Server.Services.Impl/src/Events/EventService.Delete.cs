/*
 * Deletes, cancels and restores calendar events, resends meeting invitations and deletes event
 * categories. Delete, Cancel and Restore first check Edit rights through HasRights. Delete and
 * Cancel then record a user action while the event is still readable, open a session through
 * CreateSession that carries the notification channel and acting user, and pass the work to
 * DeleteMasterEventInternal or DeleteEventRecurrence. Delete finds its target through
 * ResolveEventForDelete, which can fall back to records whose OriginalId equals the requested id.
 * Restore and ResendInvitations look up the calendar owner and send invitations through the
 * notification dispatcher, leaving out the organizer's own contact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Microsoft.Extensions.Logging;

using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Events;

/// <summary>
/// Сервис работы с событиями
/// </summary>
public sealed partial class EventService : IEventService
{
    /// <summary>
    /// Удалить событие
    /// </summary>
    /// <param name="eventId"></param>
    /// <param name="user"></param>
    /// <param name="dbContext"></param>
    public void Delete(long eventId, User user, ISessionContext? dbContext)
    {
        // The user is dereferenced for the rights check, the action log and notification cleanup,
        // so null is rejected before any lookup.
        ArgumentNullException.ThrowIfNull(user);

        // The resolved event can have a different Id from eventId when the OriginalId fallback was
        // taken; later steps use actualEvent.Id.
        var actualEvent = ResolveEventForDelete(eventId, user, dbContext);

        if (actualEvent == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Can not delete because Event not found {eventId}");

        if (!HasRights(actualEvent, user, AccessType.Edit))
            throw new ApiException(ApiStatusCode.NotAcceptable, "No rights to cancel this event");

        // выполняем сохранение действия до выполнения действия, т.к. после выполнения действия
        // actualEvent - скорее всего будет недоступен для выполнения
        _userActionService.Save(new List<UserActionData>
        {
            new UserActionData
            {
                // Timestamp is taken in UTC whatever the server time zone.
                Date = DateTime.UtcNow,
                Description = "Event deleted by user " + user.Login,
                EntityType = EntityTypes.Event,
                EntityId = actualEvent.Id,
                UserId = user.Id,
                Type = UserActionType.DeleteEvent,
                CustomerId = user.CustomerId,
                Obj = new DeleteEventActionJson
                {
                    Event = new Event {Details = actualEvent},
                    Context = user.ApiContext
                }
            }
        });

        // The using declaration disposes the session when the method returns, after the repository
        // cleanup below.
        using var session = CreateSession(dbContext, NotifyChannels.InAppNotification, user, EventSourceType.Api);

        // A null RecurrenceDt marks the master record; a set value marks a single occurrence.
        if (actualEvent.RecurrenceDt == null)
        {
            // если событие само является мастером, то мы удалим и его и все его рекуррентности
            DeleteMasterEventInternal(actualEvent, null, session);
        }
        else
        {
            // т.к. это рекуррентное событие, то удаляем только это событие, а потом обновляем мастер
                DeleteEventRecurrence(actualEvent, session);
        }

        // Notification cleanup covers both the resolved and the requested id: a request for 10
        // resolved by fallback to 42 gives [42, 10], a direct hit gives [10].
        var ids = new List<long> {actualEvent.Id};
        if (actualEvent.Id != eventId)
            ids.Add(eventId);

        _userEventNotificationsRepository.DeleteByEvents(ids.Distinct().ToList(), user.Id, dbContext);
    }

    /// <summary>
    /// Lookup order is a direct read by id, then records with this OriginalId, preferring one the
    /// user owns, then any the user may edit; returns null when nothing qualifies.
    /// </summary>
    private EventDetail? ResolveEventForDelete(long eventId, User user, ISessionContext? dbContext)
    {
        var direct = _eventRepository.GetEvent(eventId, dbContext);
        if (direct != null)
            return direct;

        // Null entries are dropped before the predicates below dereference them.
        var events = _eventRepository.GetEvents(new EventDataRequest { OriginalId = eventId }, dbContext)
            .Where(x => x != null)
            .ToList();

        if (!events.FastAny())
            return null;

        // An owned copy wins over other editable copies, whatever their order in the list.
        var owned = events.FirstOrDefault(x => x.OwnerId == user.Id);
        if (owned == null)
            owned = events.FirstOrDefault(x => HasRights(x, user, AccessType.Edit));

        if (owned == null)
            return null;

        // Both ids are logged so a delete that resolved through the fallback can be traced.
        _logger.LogWarning(
            "Удаление события выполнено через fallback по OriginalId. RequestEventId: {RequestEventId}; ResolvedEventId: {ResolvedEventId}; UserId: {UserId}",
            eventId,
            owned.Id,
            user.Id);

        return owned;
    }
    /// <summary>
    /// Отменить событие
    /// </summary>
    /// <param name="eventId">  </param>
    /// <param name="recurrenceId"> Время начала события или null для всех событий </param>
    /// <param name="user"></param>
    /// <param name="dbContext"></param>
    public void Cancel(long eventId, DateTime? recurrenceId, User user, ISessionContext dbContext)
    {
        // Unlike Delete there is no OriginalId fallback; a missing id throws NotFound at once.
        var actualEvent = _eventRepository.GetEvent(eventId, dbContext);

        if (actualEvent == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Can not cancel because Event not found {eventId}");

        // An already cancelled event returns before the rights check and before logging, so
        // repeated cancels do nothing.
        if (actualEvent.Status == EventStatus.Canceled)
            return;

        if (!HasRights(actualEvent, user, AccessType.Edit))
            Throw(user);

        // выполняем сохранение действия до выполнения действия, т.к. после выполнения действия
        // actualEvent - скорее всего будет недоступен для выполнения
        _userActionService.Save(new List<UserActionData>
        {
            new UserActionData
            {
                Date = DateTime.UtcNow,
                Description = "Event canceled by user " + user.Login,
                EntityType = EntityTypes.Event,
                EntityId = actualEvent.Id,
                UserId = user.Id,
                Type = UserActionType.CancelEvent,
                CustomerId = user.CustomerId,
                Obj = new DeleteEventActionJson
                {
                    Event = new Event {Details = actualEvent},
                    Context = user.ApiContext
                }
            }
        });

        using var session = CreateSession(dbContext, NotifyChannels.InAppNotification, user, EventSourceType.Api);
        // All details sharing the Uid and owner are loaded so the delete helpers can find the
        // master and its occurrences among them.
        var allDetails = _eventRepository.GetEvent(actualEvent.Uid, actualEvent.OwnerId, dbContext); // allDetails могут быть в любой последовательности

        // With a recurrenceId only that occurrence is targeted; without one the master and all its
        // details are.
        if (recurrenceId != null)
            DeleteEventRecurrence(allDetails, recurrenceId.Value, session, false);
        else
            DeleteMasterEventInternal(actualEvent, allDetails, session, false);
    }

    /// <summary>
    /// Восстановить удалённое/отменённое событие
    /// </summary>
    public EventDataModel? Restore(
        long detailId,
        DateTime? newStartUtc,
        User user,
        ISessionContext dbContext,
        bool sendInvites = true)
    {
        var detail = _eventRepository.GetEvent(detailId, dbContext);
        if (detail == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Can not restore because EventDetail not found {detailId}");

        if (!HasRights(detail, user, AccessType.Edit))
            Throw(user);

        // ToUniversalTime treats an Unspecified Kind as local time, so callers should pass UTC or
        // Local values.
        var restoredStartUtc = newStartUtc?.ToUniversalTime();

        // Rights are checked before status, so an unauthorized user gets the rights error even for
        // an event that is not cancelled.
        if (detail.Status != EventStatus.Canceled)
            throw new ApiException(ApiStatusCode.NotAcceptable, $"EventDetail {detail.Id} status {detail.Status} can not be restored");

        // With sendInvites false the channel is None, which makes the HasFlag check below skip
        // invitations.
        var notifyChannel = sendInvites
            ? NotifyChannels.InAppNotification
            : NotifyChannels.None;

        var calendar = _calendarRepository.Get(detail.CalendarId, dbContext);
        var calendarOwner = _userService.Get(calendar.OwnerId);

        // The session acts as the calendar owner, not the requesting user, and is pinned to the
        // detail's calendar.
        using var session = CreateSession(dbContext, notifyChannel, calendarOwner, EventSourceType.Api);
        session.ChangeCalendar(detail.CalendarId);

        // The new start is applied only when one was given; the boolean flag tells the repository
        // whether to use it.
        var restored = _eventRepository.UpdateEventState(
            detail.Id,
            EventStatus.Upsert,
            null,
            restoredStartUtc.HasValue,
            restoredStartUtc,
            session.DbContext);

        if (restored == null)
            throw new ApiException(ApiStatusCode.InnerError, $"Failed to restore EventDetail {detailId}");

        // The state returned by the repository is copied into detail so the invitation and the Get
        // window use the restored status, sequence and start.
        detail.Status = restored.Status;
        detail.CancelledAt = restored.CancelledAt;
        detail.LastModificationDate = restored.LastModificationDate;
        detail.Sequence = restored.Sequence;
        detail.StartDate = restored.StartDate;
        detail.Uid = restored.Uid;

        if (session.Notifies.HasFlag(NotifyChannels.InAppNotification))
        {
            var participants = _eventRepository.GetParticipants(detail.Id, session.DbContext);
            if (participants.FastAny())
            {
                if (detail.OrganizerId != null)
                {
                    // The organizer's own contact is removed, and the list is checked again
                    // because this filter can empty it.
                    participants = participants
                        .Where(x => x.EntityType != EntityTypes.Contact || x.EntityId != detail.OrganizerId.Value)
                        .ToList();
                }

                if (participants.FastAny())
                    _calendarEventNotificationDispatcher.SendInvitation(detail, participants, calendarOwner, dbContext);
            }
        }

        // The window start is the new start if given, else the recurrence time, else the original
        // start; with no new start and a null RecurrenceDt it is StartDate.
        var from = restoredStartUtc ?? detail.RecurrenceDt ?? detail.StartDate;
        var request = new GetEventRequest
        {
            EventId = detail.Id,
            User = user
        };
        ((DateIntervalBase)request).StartDate = from;
        // Returns the first model Get yields, or null when it yields none.
        return Get(request).FirstOrDefault();
    }

    /// <summary>
    /// Повторно отправить приглашения участникам встречи
    /// </summary>
    public void ResendInvitations(long eventId, long? contactId, User user, ISessionContext dbContext)
    {
        ArgumentNullException.ThrowIfNull(user);

        var detail = GetEvent(eventId, dbContext, true);
        if (detail == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Event {eventId} not found");

        // Events without an organizer return quietly, before the rights check.
        if (detail.OrganizerId == null)
            return;

        if (!HasRights(detail, user, AccessType.Edit))
            Throw(user);

        // Keeps every participant except the organizer's contact; when contactId is given, only
        // participants whose EntityId equals it, whatever their EntityType.
        var participants = new List<EventParticipant>();
        foreach (var participant in detail.Participants)
        {
            if (participant.EntityType == EntityTypes.Contact && participant.EntityId == detail.OrganizerId.Value)
                continue;

            if (contactId != null && participant.EntityId != contactId.Value)
                continue;

            participants.Add(participant);
        }

        // Grouping by ContactId keeps the first attendee per contact, so duplicate attendee rows
        // do not make ToDictionary throw.
        var attendingByContact = detail.Attendees
            .GroupBy(a => a.ContactId)
            .ToDictionary(g => g.Key, g => g.FirstOrDefault());

        // A participant qualifies when no attendee record exists or its Type is Sent or Read; any
        // other recorded response excludes them.
        var eligibleParticipants = participants
            .Where(p => !attendingByContact.TryGetValue(p.EntityId, out var attendee) ||
                        attendee.Type == AttendingType.Sent || attendee.Type == AttendingType.Read)
            .ToList();

        // Returning here skips the calendar and owner lookups when nobody is left to invite.
        if (!eligibleParticipants.FastAny())
            return;

        var calendar = _calendarRepository.Get(detail.CalendarId, dbContext);
        var calendarOwner = _userService.Get(calendar.OwnerId);
        _calendarEventNotificationDispatcher.SendInvitation(detail, eligibleParticipants, calendarOwner, dbContext);
    }

    /// <summary>
    /// Удалить категорию событий по идентификатору
    /// </summary>
    /// <param name="id"></param>
    /// <param name="user"></param>
    public void DeleteCategory(long id, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // No rights check is made here; the repository receives the user id with the category id.
        _categoryRepository.Delete(id, user.Id);
    }
}
