/*
 * Deletes, cancels and restores calendar events, resends their invitations and deletes categories.
 * Delete finds the event by id, or falls back to events whose OriginalId matches, then checks
 * rights, records an audit entry, deletes inside an email-notifying modification session and
 * removes the user's notification records for the event. Cancel follows the same check-then-record
 * order, but works on every event that shares the Uid and owner. Restore returns a cancelled
 * detail to PendingAccept and can send invitations again. Delete, Cancel, Restore and
 * ResendInvitations all require the AccessType.Delete right.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Accounts;
using Storage.Server.Contracts.Entities.Attachments;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Dal.Repositories;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Accounts;
using Storage.Server.Services.Attachments;
using Storage.Server.Services.Cache;
using Storage.Server.Services.Communications;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Events.Models;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Events;

/// <summary>
/// Сервис календарных событий.
/// </summary>
public sealed partial class EventService : IEventService
{
    /// <inheritdoc />
    public void Delete(long eventId, User user, ISessionContext dbContext)
    {
        // The user is needed before resolution, because the OriginalId fallback compares
        // candidates against user.Id.
        ArgumentNullException.ThrowIfNull(user);

        // The result can carry a different Id than the requested one when it was found through the
        // OriginalId fallback.
        EventDetail ev = ResolveEventForDelete(eventId, user, dbContext);

        if (ev == null)
        {
            throw new ApiException(Common.Consts.ApiStatusCode.NotFound, $"Can not delete because Event not found {eventId}");
        }

        // The resolved id is kept so it can be compared with the requested id when notification
        // records are cleared.
        long resolvedEventId = ev.Id;

        // Rights are checked here even after the fallback, because a candidate chosen for being
        // owned by the user was never passed through HasRights.
        if (!HasRights(ev, user, AccessType.Delete))
        {
            throw new ApiException(Common.Consts.ApiStatusCode.NotAcceptable, "No rights to cancel this event");
        }

        // The audit entry is saved before the session is opened and anything is deleted, so its
        // payload holds the event as it was before deletion.
        _userActionService.Save(
            new List<UserActionData>
            {
                new()
                {
                    Date = DateTime.UtcNow,
                    Description = "Event deleted by user " + user.Login,
                    EntityType = EntityTypes.Event,
                    EntityId = ev.Id,
                    UserId = user.Id,
                    Type = Dal.UserActions.Entities.UserActionType.DeleteEvent,
                    CustomerId = user.CustomerId,
                    Obj = new Services.UserActions.Entities.DeleteEventActionJson
                    {
                        Event = new Event
                        {
                            Details = ev
                        },
                        Context = user.ApiContext
                    }
                }
            });

        using EventModificationSession session = CreateSession(dbContext, NotifyChannels.Email, user);

        // An event without RecurrenceDt goes to DeleteMasterEventInternal with no preloaded
        // related events and true as the flag, where Cancel passes false. An event with
        // RecurrenceDt goes to DeleteEventRecurrence instead.
        if (!ev.RecurrenceDt.HasValue)
        {
            DeleteMasterEventInternal(ev, null, session, true);
        }
        else
        {
            DeleteEventRecurrence(ev, session);
        }

        List<long> relatedNotificationEventIds = new()
        {
            ev.Id
        };

        // After a fallback, notifications for both ids are removed. For example, request 10
        // resolved to event 25 gives the list [25, 10].
        if (resolvedEventId != eventId)
        {
            relatedNotificationEventIds.Add(eventId);
        }

        // Only the calling user's notification records for these events are removed.
        _userEventNotificationsRepository.DeleteByEvents(
            relatedNotificationEventIds.Distinct().ToList(),
            user.Id,
            dbContext);
    }

    /// <summary>
    /// Разрешает событие хоста для удаления из пришедшего eventId.
    /// </summary>
    /// <param name="eventId">Идентификатор входного события.</param>
    /// <param name="user">Пользователь, инициирующий удаление.</param>
    /// <param name="dbContext">Контекст транзакции/сессии.</param>
    /// <returns>Найденное событие или <c>null</c>.</returns>
    private EventDetail ResolveEventForDelete(long eventId, User user, ISessionContext dbContext)
    {
        // A direct hit is returned at once, with no rights check at this stage.
        EventDetail directEvent = _eventRepository.GetEvent(eventId, dbContext);

        if (directEvent != null)
        {
            return directEvent;
        }

        // The fallback looks for events whose OriginalId equals the requested id.
        List<EventDetail> eventsByOriginalId = _eventRepository.GetEvents(
            new EventDataRequest
            {
                OriginalId = eventId
            },
            dbContext);

        List<EventDetail> candidates = eventsByOriginalId
            .Where(x => x != null)
            .ToList();

        // With no candidates, null is returned and Delete answers NotFound.
        if (!candidates.FastAny())
        {
            return null;
        }

        // An event owned by the user is preferred. Otherwise the first one the user may delete is
        // taken. Both follow the order the repository returned.
        EventDetail resolved = candidates.FirstOrDefault(x => x.OwnerId == user.Id)
                               ?? candidates.FirstOrDefault(x => HasRights(x, user, AccessType.Delete));

        if (resolved == null)
        {
            return null;
        }

        // The warning is logged only when the fallback actually produced an event.
        _logger.LogWarning(
            "Удаление события выполнено через fallback по OriginalId. RequestEventId: {RequestEventId}; ResolvedEventId: {ResolvedEventId}; UserId: {UserId}",
            eventId,
            resolved.Id,
            user.Id);

        return resolved;
    }

    /// <inheritdoc />
    public void Cancel(long eventId, DateTime? recurrenceId, User user, ISessionContext dbContext)
    {
        // Unlike Delete, Cancel has no OriginalId fallback, so an unknown id goes straight to
        // NotFound.
        EventDetail ev = _eventRepository.GetEvent(eventId, dbContext);

        if (ev == null)
        {
            throw new ApiException(Common.Consts.ApiStatusCode.NotFound, $"Can not cancel because Event not found {eventId}");
        }

        // Если событие уже отменено - выходим.
        if (ev.Status == EventStatus.Cancelled)
        {
            return;
        }

        // The rights check comes after the status check, so a caller without rights gets no error
        // for an event that is already cancelled.
        if (!HasRights(ev, user, AccessType.Delete))
        {
            Throw(user);
        }

        // The action is recorded as CancelEvent, but its payload reuses the same delete-event JSON
        // shape.
        _userActionService.Save(
            new List<UserActionData>
            {
                new()
                {
                    Date = DateTime.UtcNow,
                    Description = "Event canceled by user " + user.Login,
                    EntityType = EntityTypes.Event,
                    EntityId = ev.Id,
                    UserId = user.Id,
                    Type = Dal.UserActions.Entities.UserActionType.CancelEvent,
                    CustomerId = user.CustomerId,
                    Obj = new Services.UserActions.Entities.DeleteEventActionJson
                    {
                        Event = new Event
                        {
                            Details = ev
                        },
                        Context = user.ApiContext
                    }
                }
            });

        using EventModificationSession session = CreateSession(dbContext, NotifyChannels.Email, user);
        // All events with the same Uid and owner are loaded once and handed to whichever branch
        // runs below.
        List<EventDetail> foundEvents = _eventRepository.GetEvent(ev.Uid, ev.OwnerId, dbContext);

        if (recurrenceId.HasValue)
        {
            // With a recurrenceId, only that occurrence is handled and the method returns, leaving
            // the master untouched.
            DeleteEventRecurrence(foundEvents, recurrenceId.Value, session, false);
            return;
        }

        DeleteMasterEventInternal(ev, foundEvents, session, false);
    }

    /// <inheritdoc />
    public EventDataModel Restore(long detailId, DateTime? newStartUtc, User user, ISessionContext dbContext, bool sendInvites = true)
    {
        // The rights check runs before the status check, so a caller without rights fails even for
        // a detail that is not cancelled.
        EventDetail detail = _eventRepository.GetEvent(detailId, dbContext);
        if (detail == null)
        {
            throw new ApiException(Common.Consts.ApiStatusCode.NotFound, $"Can not restore because EventDetail not found {detailId}");
        }

        if (!HasRights(detail, user, AccessType.Delete))
        {
            Throw(user);
        }

        // ToUniversalTime treats an Unspecified kind as local time, so callers should pass UTC or
        // Local values.
        DateTime? startUtc = newStartUtc?.ToUniversalTime();

        // Only cancelled details can be restored. Any other status answers NotAcceptable.
        if (detail.Status != EventStatus.Cancelled)
        {
            throw new ApiException(Common.Consts.ApiStatusCode.NotAcceptable, $"EventDetail {detail.Id} status {detail.Status} can not be restored");
        }

        // Without invites the session carries no channels, and the email branch below is skipped.
        NotifyChannels channels = sendInvites ? NotifyChannels.Email : NotifyChannels.None;

        Calendar calendar = _calendarRepository.Get(detail.CalendarId, dbContext);
        // The session and the invitations act as the calendar's owner, not as the caller.
        User calendarOwner = _userService.Get(calendar.OwnerId, false);
        using EventModificationSession session = CreateSession(dbContext, channels, calendarOwner);
        session.ChangeCalendar(detail.CalendarId);

        // Ставим статус обратно в PendingAccept.
        EventDetail updated = _eventRepository.UpdateEventState(detail.Id, EventStatus.PendingAccept, null, startUtc.HasValue, startUtc, session.DbContext);
        if (updated == null)
        {
            throw new ApiException(Common.Consts.ApiStatusCode.ServerError, $"Failed to restore EventDetail {detailId}");
        }

        // The repository's values are copied back so the invitation and the result see the new
        // status, sequence, start and Uid.
        detail.Status = updated.Status;
        detail.CancelledAt = updated.CancelledAt;
        detail.LastModificationDate = updated.LastModificationDate;
        detail.Sequence = updated.Sequence;
        detail.StartDate = updated.StartDate;
        detail.Uid = updated.Uid;

        // При восстановлении отмененного события отправляем приглашение снова
        if (session.Notifies.HasFlag(NotifyChannels.Email))
        {
            List<EventParticipant> participants = _eventRepository.GetParticipants(detail.Id, session.DbContext);

            if (participants.FastAny())
            {
                // При создании или редактировании события нам не нужно отправлять приглашения организатору
                if (detail.OrganizerId.HasValue)
                {
                    participants = participants
                        .Where(x => x.EntityType != EntityTypes.Account || x.EntityId != detail.OrganizerId.Value)
                        .ToList();
                }

                // Checked again because removing the organizer can empty the list.
                if (participants.FastAny())
                {
                    _calendarEventNotificationDispatcher.SendInvitation(detail, participants, calendarOwner, dbContext);
                }
            }
        }

        // The start used to read the result is the new start, else the recurrence date, else the
        // stored start. For example, with no new start and no RecurrenceDt, StartDate is used.
        DateTime startForResult = startUtc ?? (detail.RecurrenceDt ?? detail.StartDate);

        // The event is read again through Get. The first model is returned, or null if Get yields
        // nothing.
        return Get(new GetEventRequest
        {
            EventId = detail.Id,
            User = user,
            StartDate = startForResult
        }).FirstOrDefault();
    }
    
    /// <inheritdoc />
    public void ResendInvitations(long eventId, User user, ISessionContext dbContext)
    {
        ArgumentNullException.ThrowIfNull(user);

        EventDetail @event = _eventRepository.GetEvent(eventId, dbContext);
        if (@event == null)
        {
            throw new ApiException(Common.Consts.ApiStatusCode.NotFound, $"Event {eventId} not found");
        }

        if (!HasRights(@event, user, AccessType.Delete))
        {
            Throw(user);
        }

        // 1. Получаем список первоначальных участников события
        List<EventParticipant> initialParticipants = _eventRepository.GetParticipants(@event.Id, dbContext);
        

        // With no participants, nothing is sent and no attendance data is read.
        if (!initialParticipants.FastAny())
        {
            return;
        }


        // При создании или редактировании события нам не нужно отправлять приглашения организатору
        if (@event.OrganizerId.HasValue)
        {
            initialParticipants = initialParticipants
                .Where(x => x.EntityType != EntityTypes.Account || x.EntityId != @event.OrganizerId.Value)
                .ToList();
        }

        // 2. Получаем данные об участниках, которые ранее дали свой ответ на приглашение
        List<EventAttending> eventAttendindings = _eventAttendingRepository
            .GetByEvents(
                new List<long> { @event.Id },
                null,
                dbContext);

        // 3. Удаляем из получателей участников, которые ранее дали согласие/отказались от участия
        Dictionary<long, EventAttending> attendingByContact = eventAttendindings
            .GroupBy(a => a.ContactId)
            .ToDictionary(g => g.Key, g => g.FirstOrDefault());

        List<EventParticipant> participants = initialParticipants
            .Where(p =>
            {
                // Participants are matched by EntityId against ContactId, whatever their
                // EntityType. Those with no record are kept.
                if (!attendingByContact.TryGetValue(p.EntityId, out EventAttending attending))
                {
                    return true;
                }

                AttendingType type = attending.Type;

                // Records of type Canceled or None keep the participant. Any other answer excludes
                // them from the resend.
                if (type == AttendingType.Canceled)
                {
                    return true;
                }

                return type == AttendingType.None;
            })
            .ToList();

        // 4. Отправляем приглашения только тем, кто все еще нужно уведомить
        if (!participants.FastAny())
        {
            return;
        }

        // Invitations are sent on behalf of the calendar's owner, as in Restore.
        Calendar calendar = _calendarRepository.Get(@event.CalendarId, dbContext);
        User calendarOwner = _userService.Get(calendar.OwnerId, false);

        _calendarEventNotificationDispatcher.SendInvitation(@event, participants, calendarOwner, dbContext);
    }

    /// <inheritdoc />
    public void DeleteCategory(long id, User user)
    {
        // The repository deletes by category id together with the user's id. No rights check is
        // made here.
        ArgumentNullException.ThrowIfNull(user);

        _categoryRepository.Delete(id, user.Id);
    }
}
