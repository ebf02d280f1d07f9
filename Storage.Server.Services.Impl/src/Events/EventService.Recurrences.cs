/*
 * Handles single occurrences of recurring events. It creates, updates, hard-deletes or
 * soft-cancels an occurrence's own detail record, and records a matching exception entry on the
 * master's recurring series so the series skips or overrides that date. The public cancel-by-uid
 * entry point filters out stale sequence numbers, then goes through the list-based delete with
 * hardDelete off, which leads to the private cancel path. The rest builds the session objects
 * these operations use and works out whose contact an RSVP is recorded for, including a delegate
 * with write rights acting for the calendar owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Consts;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Calendars;
using Storage.Server.Services.Users;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Services.Impl.Events;

public sealed partial class EventService : IEventService
{
    /// <summary>
    /// Compares participant entity ids with the master's and splits them three ways: ids in both
    /// are kept, ids only in the occurrence are added, and ids only in the master are removed. For
    /// example, master {1,2} and occurrence {2,3} give kept [2], added [3] and removed [1]. A null
    /// participant list counts as empty. Returns the saved exception, or null when no exception
    /// could be tied to a series.
    /// </summary>
    private EventException CreateEventRecurrenceFromWeb(EventDetail master, EventDetail recurrence, List<long> materials, EventModificationSession session)
    {
        session.ChangeCalendar(recurrence.CalendarId);
        var oldIds = master.Participants != null ? master.Participants.Select(p => p.EntityId).ToHashSet() : new HashSet<long>();
        var newIds = recurrence.Participants != null ? recurrence.Participants.Select(p => p.EntityId).ToHashSet() : new HashSet<long>();
        var ctx = new CreateEventDetailContext
        {
            Participants = recurrence.Participants != null ? recurrence.Participants.Where(p => oldIds.Contains(p.EntityId)).ToList() : new List<EventParticipant>(),
            AddParticipants = recurrence.Participants != null ? recurrence.Participants.Where(p => !oldIds.Contains(p.EntityId)).ToList() : new List<EventParticipant>(),
            RemovedParticipants = master.Participants != null ? master.Participants.Where(p => !newIds.Contains(p.EntityId)).ToList() : new List<EventParticipant>(),
            Master = master,
            Recurrence = recurrence,
            IsRecurring = true
        };
        // Email is passed as the only channel here, whatever session.Notifies holds.
        CreateEventDetails(ctx, session.EventOwner, recurrence.CalendarId, NotifyChannels.Email, session);
        // materials must be non-null. Each id is attached to recurrence.Id as it stands after
        // CreateEventDetails.
        foreach (var id in materials)
            _eventRepository.AddMaterial(id, recurrence.Id, null);

        // An exception is written only when the occurrence date is known and the master's series
        // has a stored id (non-zero).
        if (recurrence.RecurrenceDt.HasValue && master.Recurring != null && master.Recurring.Id != 0)
        {
            // The exception spans exactly one hour from the occurrence start, whatever the event's
            // duration.
            var exception = new EventException
            {
                StartDate = recurrence.RecurrenceDt.Value,
                EndDate = recurrence.RecurrenceDt.Value.AddHours(1),
                FromRecurringId = master.Recurring.Id,
                OwnerId = session.EventOwner.Id,
                Status = EventStatus.Edited,
                Detail = recurrence,
                DetailId = recurrence.Id
            };
            _eventExceptionRepository.Save(exception, null);
            return exception;
        }
        return null;
    }

    /// <summary>
    /// master may be null, which creates a standalone occurrence detail with no exception. The
    /// occurrence takes the session's source type, and a CalendarId of 0 falls back to the
    /// session's main calendar.
    /// </summary>
    public void CreateEventRecurrence(EventDetail master, EventDetail recurrence, EventModificationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(recurrence);

        recurrence.SourceType = session.SourceType;
        if (recurrence.CalendarId == 0)
            recurrence.CalendarId = session.MainCalendar.Id;

        // Unlike the web path, both participant lists must be non-null here, or Select throws; a
        // missing master counts as having no participants.
        var oldIds = master?.Participants.Select(p => p.EntityId).ToHashSet() ?? new HashSet<long>();
        var newIds = recurrence.Participants.Select(p => p.EntityId).ToHashSet();
        var ctx = new CreateEventDetailContext
        {
            Participants = recurrence.Participants.Where(p => oldIds.Contains(p.EntityId)).ToList(),
            AddParticipants = recurrence.Participants.Where(p => !oldIds.Contains(p.EntityId)).ToList(),
            RemovedParticipants = master?.Participants.Where(p => !newIds.Contains(p.EntityId)).ToList() ?? new List<EventParticipant>(),
            Master = master,
            Recurrence = recurrence,
            IsRecurring = true
        };
        CreateEventDetails(ctx, session.EventOwner, recurrence.CalendarId, session.Notifies, session);
        // With a master present, RecurrenceDt must have a value, or .Value throws
        // InvalidOperationException.
        if (master != null)
            CreateException(master, recurrence.RecurrenceDt.Value, EventStatus.Edited, session);
    }

    /// <summary>
    /// Always returns true. Failures can only surface as exceptions.
    /// </summary>
    public bool UpdateEventRecurrence(EventDetail recurrence, EventDetail prev, EventModificationSession session)
    {
        ArgumentNullException.ThrowIfNull(prev);
        ArgumentNullException.ThrowIfNull(recurrence);
        ArgumentNullException.ThrowIfNull(session);

        // A stored calendar on prev moves the session to it. Otherwise prev itself is changed to
        // carry the main calendar id before the update runs.
        if (prev.CalendarId > 0)
            session.ChangeCalendar(prev.CalendarId);
        else
            prev.CalendarId = session.MainCalendar.Id;

        if (recurrence.CalendarId == 0)
            recurrence.CalendarId = session.MainCalendar.Id;

        UpdateEventDetails(recurrence, prev, session.EventOwner, session.Notifies, session);
        return true;
    }

    /// <summary>
    /// existed must be non-null. The master is the first entry without an occurrence date, and the
    /// occurrence is the first entry whose date equals recurrenceId. With hardDelete false, nothing
    /// is removed: the work goes to the cancel path instead.
    /// </summary>
    public void DeleteEventRecurrence(List<EventDetail> existed, DateTime recurrenceId, EventModificationSession session, bool hardDelete = true)
    {
        ArgumentNullException.ThrowIfNull(session);

        var master = existed.FirstOrDefault(x => !x.RecurrenceDt.HasValue);
        var recurrence = existed.FirstOrDefault(x => x.RecurrenceDt.HasValue && x.RecurrenceDt.Value == recurrenceId);

        if (!hardDelete)
        {
            CancelEventRecurrence(master, recurrence, recurrenceId, session);
            return;
        }

        if (master != null)
        {
            // Loads exceptions only when none are cached yet and keeps the list on master. A
            // master with no Recurring gets an empty list.
            master.Exceptions ??= master.Recurring != null ? _eventExceptionRepository.GetByRecurringIds(new List<long> { master.Recurring.Id }, session.DbContext) : new List<EventException>();
            if (recurrence != null)
                DeleteEventRecurrence(recurrence, session);
            // The occurrence detail is already gone at this point. What remains is to make the
            // series stop producing this date.
            var ex = master.Exceptions.FirstOrDefault(x => x.StartDate == recurrenceId);
            if (ex != null)
            {
                // An edited or moved exception is turned into Deleted. Any other existing
                // exception is left unchanged, and the method returns without creating a
                // duplicate.
                if (ex.IsEditedOrMoved)
                {
                    session.ChangeCalendar(master.CalendarId);
                    ex.Status = EventStatus.Deleted;
                    _eventExceptionRepository.Save(ex, session.DbContext);
                }
                return;
            }
            // No exception exists for this date yet, so a Canceled one is created to hide the
            // occurrence from the series.
            CreateException(master, recurrenceId, EventStatus.Canceled, session);
            return;
        }

        if (recurrence != null)
            DeleteEventRecurrence(recurrence, session);
    }

    /// <summary>
    /// An owner whose contact is not the organizer is treated as an attendee. They decline this
    /// single occurrence, dated by RecurrenceDt or else StartDate, and skipSendReaction is set so
    /// the same refusal is not sent twice.
    /// </summary>
    private void DeleteEventRecurrence(EventDetail recurrence, EventModificationSession session)
    {
        session.ChangeCalendar(recurrence.CalendarId);
        bool skipSendReaction = false;
        if (session.EventOwner.ContactId.HasValue && recurrence.OrganizerId.HasValue && session.EventOwner.Contact.Id != recurrence.OrganizerId.Value)
        {
            var forRecurrence = recurrence.RecurrenceDt ?? recurrence.StartDate;
            DeclineParticipation(recurrence, session, EventActionRange.This, forRecurrence);
            skipSendReaction = true;
        }
        // Notifications go out only when the email channel is on and both contact ids are known.
        if (session.Notifies.HasFlag(NotifyChannels.Email) && session.EventOwner.ContactId.HasValue && recurrence.OrganizerId.HasValue)
        {
            // Participants are read from the repository before the delete below, so the
            // cancellation still reaches them.
            if (session.EventOwner.Contact.Id == recurrence.OrganizerId.Value)
                _calendarEventNotificationDispatcher.SendCancellation(recurrence, _eventRepository.GetParticipants(recurrence.Id, session.DbContext), session.EventOwner, session.DbContext);
            else if (!skipSendReaction)
                _calendarEventNotificationDispatcher.SendReaction(recurrence, session.EventOwner.Contact.Id, AttendingType.NotVisit, session, recurrence.RecurrenceDt);
        }
        _eventRepository.Delete(recurrence.Id, session.DbContext);
    }

    public EventModificationSession CreateSession(ISessionContext dbContext, NotifyChannels notifies, User eventOwner, EventSourceType sourceType, User modifier = null)
    {
        return new EventModificationSession(dbContext, notifies, eventOwner, sourceType, _calendarRepository, modifier);
    }

    /// <summary>
    /// Builds the actor's view of an event: the calendar, its owner, and the access levels both
    /// start as Owner. When the calendar belongs to someone else, the owner is reloaded and the
    /// calendar access comes from the calendar service.
    /// </summary>
    public EventActorSession CreateEventActorSession(User interactiveUser, EventDetail interactiveEvent, ISessionContext sessionContext)
    {
        ArgumentNullException.ThrowIfNull(interactiveUser);
        ArgumentNullException.ThrowIfNull(interactiveEvent);
        ArgumentNullException.ThrowIfNull(sessionContext);

        var calendar = _calendarRepository.Get(interactiveEvent.CalendarId, sessionContext);
        if (calendar == null)
            throw new ApiException(ApiStatusCode.BadRequest, $"Calendar {interactiveEvent.CalendarId} not found");

        var owner = interactiveUser;
        var calendarAccess = AccessType.Owner;
        var eventAccess = AccessType.Owner;
        if (calendar.OwnerId != interactiveUser.Id)
        {
            owner = _userService.Get(calendar.OwnerId);
            if (owner == null)
                throw new ApiException(ApiStatusCode.BadRequest, $"Calendar owner {calendar.OwnerId} not found");
            calendarAccess = _calendarService.GetAccessType(calendar, interactiveUser);
        }

        var timeline = interactiveEvent;
        var original = interactiveEvent;
        // OriginalId > 0 marks a copy that points at another event. That event becomes both the
        // timeline and the original.
        if (interactiveEvent.OriginalId > 0)
        {
            timeline = _eventRepository.GetEvent(interactiveEvent.OriginalId, sessionContext);
            // If the original no longer exists, the copy stands in as its own timeline, with Owner
            // access.
            if (timeline == null)
            {
                eventAccess = AccessType.Owner;
                timeline = interactiveEvent;
                LoadParticipants(interactiveEvent, sessionContext);
            }
            else
            {
                original = timeline;
                LoadParticipants(timeline, sessionContext);
                // Event access comes from the original's AccessType (None when unset), but only if
                // the owner's contact is among its participants. Otherwise it is None.
                // owner.Contact must be loaded here.
                eventAccess = timeline.Participants.Exists(x => x.EntityId == owner.Contact.Id)
                    ? timeline.AccessType.GetValueOrDefault(AccessType.None)
                    : AccessType.None;
            }
        }
        else
        {
            LoadParticipants(interactiveEvent, sessionContext);
        }

        return new EventActorSession(interactiveUser, interactiveEvent, calendar, owner, timeline, original, calendarAccess, eventAccess);
    }

    /// <summary>
    /// Soft cancel. The session moves to the occurrence's calendar, or to the master's if there is
    /// no occurrence, and both are stamped with one shared UTC time.
    /// </summary>
    private void CancelEventRecurrence(EventDetail master, EventDetail recurrence, DateTime recurrenceId, EventModificationSession session)
    {
        if (recurrence != null)
            session.ChangeCalendar(recurrence.CalendarId);
        else if (master != null)
            session.ChangeCalendar(master.CalendarId);

        var now = DateTime.UtcNow;

        if (recurrence != null)
            MarkEventCancelled(recurrence, now, session);

        if (master == null)
            return;

        master.Exceptions ??= master.Recurring != null ? _eventExceptionRepository.GetByRecurringIds(new List<long> { master.Recurring.Id }, session.DbContext) : new List<EventException>();
        var ex = master.Exceptions.FirstOrDefault(x => x.StartDate == recurrenceId);
        if (ex == null)
        {
            CreateException(master, recurrenceId, EventStatus.Canceled, session);
            return;
        }

        // Saves only on a real change, so repeating a cancel writes nothing new.
        if (ex.Status != EventStatus.Canceled)
        {
            ex.Status = EventStatus.Canceled;
            _eventExceptionRepository.Save(ex, session.DbContext);
        }
    }

    /// <summary>
    /// Loads every detail with this uid for the owner. The matching occurrence is preferred for the
    /// sequence check, with the master as fallback. An incoming sequence lower than the stored one
    /// is stale and ignored: stored 3 with incoming 2 returns, while incoming 3 or null proceeds.
    /// </summary>
    public void CancelEventRecurrence(string uid, DateTime recurrenceId, int? sequence, EventModificationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var existed = _eventRepository.GetEvent(uid, session.EventOwner.Id, session.DbContext);
        if (existed.Count == 0)
            return;

        var existedForChange = existed.FirstOrDefault(x => x.RecurrenceDt.HasValue && x.RecurrenceDt.Value == recurrenceId)
            ?? existed.FirstOrDefault(x => !x.RecurrenceDt.HasValue);
        if (existedForChange == null)
            return;

        if (sequence.HasValue && sequence.Value < existedForChange.Sequence)
            return;

        DeleteEventRecurrence(existed, recurrenceId, session, hardDelete: false);
    }

    /// <summary>
    /// Reloads the stored state first. An event already Canceled at the same or a later time is
    /// left alone, so an older cancel cannot overwrite a newer one.
    /// </summary>
    private void MarkEventCancelled(EventDetail detail, DateTime cancelledAt, EventModificationSession session)
    {
        if (detail == null)
            return;

        var existing = _eventRepository.GetEvent(detail.Id, session.DbContext);
        if (existing == null)
            return;

        if (existing.Status == EventStatus.Canceled && existing.CancelledAt.HasValue && existing.CancelledAt.Value >= cancelledAt)
            return;

        var updated = _eventRepository.UpdateEventState(
            detail.Id,
            EventStatus.Canceled,
            cancelledAt,
            false,
            null,
            session.DbContext,
            null);

        if (updated == null)
            return;

        // Copies the stored values back so the caller's object matches what was persisted,
        // including the sequence that the uid path compares.
        detail.Status = updated.Status;
        detail.CancelledAt = updated.CancelledAt;
        detail.LastModificationDate = updated.LastModificationDate;
        detail.Sequence = updated.Sequence;
    }

    /// <summary>
    /// Records an RSVP. A user who is not the event owner needs Write or higher rights on its
    /// calendar, and the answer is then recorded for the owner's contact. Without those rights the
    /// call fails with ProcessError.
    /// </summary>
    public EventAttending SetAttendingStatus(long eventId,
        EventActionRange actionRange,
        DateTime? startDate,
        User currentUser,
        AttendingType status,
        string description,
        ISessionContext dbContext)
    {
        ArgumentNullException.ThrowIfNull(currentUser);

        var attendingUser = currentUser;
        var eventDetail = _eventRepository.GetEvent(eventId, dbContext);
        if (eventDetail == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Event {eventId} not found");

        if (eventDetail.OwnerId != currentUser.Id)
        {
            var calendarRights = _accessRightsService.GetRights(new List<long> { eventDetail.CalendarId }, currentUser, EntityTypes.Calendar, AccessType.Write);
            if (calendarRights.TryGetValue(eventDetail.CalendarId, out var rights) && rights is { HasAccess: true } && rights.Type >= AccessType.Write)
                attendingUser = _userService.Get(eventDetail.OwnerId);
            else
                throw new ApiException(ApiStatusCode.ProcessError, $"User {currentUser.Id} does not have write rights to change RSVP for event {eventDetail.Id}");
        }

        if (!attendingUser.ContactId.HasValue)
            throw new ApiException(ApiStatusCode.ProcessError, $"User {attendingUser.Id} does not have ContactId");

        using var session = CreateSession(dbContext, NotifyChannels.Email, attendingUser, EventSourceType.UI);
        // Attendance on a copied event is stored against the original event's id.
        var originalId = eventDetail.OriginalId > 0 ? eventDetail.OriginalId : eventDetail.Id;
        var contactId = attendingUser.ContactId.Value;
        // EndDate is set only for one occurrence of a recurring event with a known start. It is
        // start plus the duration, or plus 3600 seconds when the duration is not positive. For
        // example, 10:00 with 1800 seconds gives 10:30, and with 0 gives 11:00.
        var attending = SaveAttending(eventDetail, contactId, new EventAttending
        {
            ContactId = contactId,
            StartDate = startDate,
            EndDate = actionRange == EventActionRange.This && eventDetail.Type != EventRecurringType.None && startDate.HasValue
                ? startDate.Value.AddSeconds(eventDetail.DurationInSeconds > 0 ? eventDetail.DurationInSeconds : 3600)
                : null,
            EventId = originalId,
            Type = status,
            Description = description
        }, session, out var sendReaction);

        // For ThisAndFollowing, a start date that is not after the event's own start covers the
        // whole series, so the reaction names no occurrence.
        var forRecurrence = actionRange switch
        {
            EventActionRange.This => startDate,
            EventActionRange.ThisAndFollowing => startDate.HasValue && startDate.Value > eventDetail.StartDate ? startDate : null,
            _ => null
        };
        if (sendReaction)
            _calendarEventNotificationDispatcher.SendReaction(eventDetail, contactId, status, session, forRecurrence);
        return attending;
    }

    /// <summary>
    /// Prefers the current user's own contact when it appears as a participant or attendee,
    /// checking the timeline event first. Otherwise it falls back to the event owner's contact,
    /// which must exist. When requireDelegateWriteRights is set, a non-owner must also hold Write
    /// rights.
    /// </summary>
    private static long ResolveAttendingContactId(EventDetail eventDetail, User currentUser, User eventOwner, AccessType accessType, bool requireDelegateWriteRights)
    {
        ArgumentNullException.ThrowIfNull(eventDetail);
        var timelineEvent = eventDetail.OriginalDetail ?? eventDetail;
        var useTimeline = timelineEvent.Id != eventDetail.Id;

        if (currentUser.ContactId.HasValue)
        {
            var contactId = GetParticipantContactId(timelineEvent, currentUser.ContactId);
            if (contactId.HasValue)
                return contactId.Value;
            if (!useTimeline)
            {
                contactId = GetParticipantContactId(eventDetail, currentUser.ContactId);
                if (contactId.HasValue)
                    return contactId.Value;
            }
        }

        if (!eventOwner.ContactId.HasValue)
            throw new ApiException(ApiStatusCode.ProcessError, $"User {eventOwner.Id} does not have ContactId");

        if (requireDelegateWriteRights && currentUser.Id != eventOwner.Id && !accessType.HasRights(AccessType.Write))
            throw new ApiException(ApiStatusCode.ProcessError, $"User {currentUser.Id} does not have write rights to change RSVP for event {eventDetail.Id}");

        return eventOwner.ContactId.Value;
    }

    /// <summary>
    /// Returns the given contact id when it matches a Contact-type participant or an attendee.
    /// Returns null on a null id, a null event or no match.
    /// </summary>
    private static long? GetParticipantContactId(EventDetail eventDetail, long? contactId)
    {
        if (!contactId.HasValue || eventDetail == null)
            return null;

        if (eventDetail.Participants != null &&
            eventDetail.Participants.Any(x => x.EntityType == EntityTypes.Contact && x.EntityId == contactId.Value))
            return contactId;

        if (eventDetail.Attendees != null && eventDetail.Attendees.Any(x => x.ContactId == contactId.Value))
            return contactId;

        return null;
    }
}
