/*
 * Manages whole-series (master) calendar events inside an EventModificationSession: creating one
 * with its exceptions, updating it through recurrence changes and calendar moves, and deleting or
 * cancelling it. When participants are present, the event is copied into the main calendar of each
 * user linked to a contact participant as an InternalParticipant entry, with that user's
 * notifications, and on updates the event's materials are shared read-only with new participants.
 * All repository calls use the session's DbContext, and ChangeCalendar is called before writing to
 * a given calendar. SaveEvent runs the user-entered text fields through the XSS sanitizer before
 * each save. Deletion either removes rows (hard) or marks them cancelled (soft), and then sends
 * cancellations to participants or a NotVisit reaction, depending on whether the owner is the
 * organizer.
 */
using System.Collections.Concurrent;
using FFMpegCore;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Users;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Events;

public sealed partial class EventService : IEventService
{
    /// <summary>
    /// Stores the full participant list, then, unless the session comes from a weblink, creates a
    /// copy of the event in the main calendar of each user linked to a contact participant,
    /// skipping the acting user. Participants of other entity types are inserted but get no
    /// calendar copy. A copy's OriginalId points back to the source event only when its calendar
    /// differs from the source's calendar; otherwise it is 0.
    /// </summary>
    private void AddEventsToParticipants(EventDetail item, User user, EventModificationSession session)
    {
        var sessionContext = session.DbContext;
        
        this._eventRepository.InsertParticipants(item.Id, item.Participants, sessionContext);
        if (session.SourceType != EventSourceType.Weblink)
        {
            var contactIds = item.Participants.Where(x => x.EntityType == EntityTypes.Contact)
                .Select(x => x.EntityId).Distinct().ToList();
            var participants = _userService.GetByContactIds(contactIds, false);
            var participantEvents = _eventRepository.GetEventsByUid(item.Uid, sessionContext);

            foreach (var participant in participants)
            {
                // The acting user already owns the source event, so no copy is made for them.
                if (participant.Id == user.Id)
                {
                    continue;
                }
                // GetMain returns the participant's main calendar, and its Id becomes the copy's
                // CalendarId; it is compared with the source CalendarId to decide OriginalId.
                var participantEvent = _calendarService.GetMain(participant, sessionContext);
                var participantDetail = new EventDetail
                {
                    OriginalId = item.CalendarId != participantEvent.Id ? item.Id : 0,
                    StartDate = item.StartDate,
                    IsAllDay = item.IsAllDay,
                    Uid = item.Uid,
                    OwnerId = participant.Id,
                    SourceType = EventSourceType.InternalParticipant,
                    Type = item.Type,
                    Name = item.Name,
                    OrganizerId = item.OrganizerId,
                    CalendarId = participantEvent.Id,
                    DurationInSeconds = item.DurationInSeconds,
                    RecurrenceDt = item.RecurrenceDt,
                    Description = item.Description,
                    Address = item.Address,
                    IsPrivate = item.IsPrivate
                };
                // After the loop the session stays on the last participant's calendar.
                session.ChangeCalendar(participantEvent.Id);
                SaveEvent(participantDetail, session.DbContext, "CreateEventDetails second");
                // Reminders come from the participant's own notification settings, not from the
                // organizer's.
                _userEventNotificationsService.CreateFromSettings(participant, participantDetail);
            }
            
            // The logged share targets are all participant entity ids of any type, except the
            // acting user's contact id.
            var users = item.Participants.Where(x => x.EntityId != user.ContactId)
                .Select(x => x.EntityId).Distinct().ToList();
            LogUserAction(user, item, UserActionType.EntityShareEvent, users);
        }
    }

    /// <summary>
    /// Update-time variant that handles only newly added participants. Only addedParticipants are
    /// inserted, and this happens even for weblink sessions; copies, notifications, the share log
    /// and material sharing happen only for other source types. Each new copy is merged with any
    /// rows that participant already holds for the same Uid before it is saved.
    /// </summary>
    private void AddEventsToParticipants(EventDetail newEventDetail, User user, EventModificationSession session, List<EventParticipant> addedParticipants)
    {
        var sessionContext = session.DbContext;
        this._eventRepository.InsertParticipants(newEventDetail.Id, addedParticipants, sessionContext);
        // The acting user's contact is excluded here, not inside the loop as in the other
        // overload.
        var contactIds = addedParticipants.Where(x => x.EntityType == EntityTypes.Contact && x.EntityId != user.ContactId)
            .Select(x => x.EntityId).Distinct().ToList();
        var participants = _userService.GetByContactIds(contactIds, false);
        // Existing rows for the Uid are grouped by owner. For example, if user 42 already holds a
        // master row and an occurrence row, the key 42 maps to both, and both are passed to
        // MergeWithExistingEvent.
        var participantEvents = this._eventRepository.GetEventsByUid(newEventDetail.Uid, sessionContext)
            .GroupBy(e => e.OwnerId)
            .ToDictionary(g => g.Key, g => g.ToList());

        if (session.SourceType != EventSourceType.Weblink)
        {
            foreach (var participant in participants)
            {
                var participantEvent = _calendarService.GetMain(participant, sessionContext);
                var participantDetail = new EventDetail
                {
                    OriginalId = newEventDetail.CalendarId != participantEvent.Id ? newEventDetail.Id : 0,
                    StartDate = newEventDetail.StartDate,
                    IsAllDay = newEventDetail.IsAllDay,
                    Uid = newEventDetail.Uid,
                    OwnerId = participant.Id,
                    SourceType = EventSourceType.InternalParticipant,
                    Type = newEventDetail.Type,
                    Name = newEventDetail.Name,
                    OrganizerId = newEventDetail.OrganizerId,
                    CalendarId = participantEvent.Id,
                    RecurrenceDt = newEventDetail.RecurrenceDt,
                    Description = newEventDetail.Description,
                    DurationInSeconds = newEventDetail.DurationInSeconds,
                    Address = newEventDetail.Address,
                    IsPrivate = newEventDetail.IsPrivate
                };
                session.ChangeCalendar(participantEvent.Id);

                // A participant with no rows for this Uid gets a null list, which
                // MergeWithExistingEvent receives as is.
                participantEvents.TryGetValue(participant.Id, out var participantExisting);
                participantDetail = MergeWithExistingEvent(participantDetail, session, participantExisting);
                SaveEvent(participantDetail, session.DbContext, "UpdateEventDetails second");
                _userEventNotificationsService.CreateFromSettings(participant, participantDetail);
            }
            
            var users = addedParticipants.Where(x => x.EntityId != user.ContactId)
                .Select(x => x.EntityId).Distinct().ToList();
            LogUserAction(user, newEventDetail, UserActionType.EntityShareEvent, users);
            
            // Materials are shared only with the added participants resolved above, not with
            // earlier ones.
            var documentIds = _eventRepository.GetMaterials(newEventDetail.Id, sessionContext);
            ShareMaterialsWithParticipants(newEventDetail.Id, documentIds, participants, user);
        }
    }

    /// <summary>
    /// Resolves users for the event's contact participants only. It skips the user lookup and
    /// returns an empty list when there are none.
    /// </summary>
    private List<User> GetParticipantUsers(long eventId, ISessionContext sessionContext)
    {
        var contactIds = _eventRepository.GetParticipants(eventId, sessionContext)
            .Where(x => x.EntityType == EntityTypes.Contact)
            .Select(x => x.EntityId)
            .Distinct()
            .ToList();

        return contactIds.Count != 0
            ? _userService.GetByContactIds(contactIds, false)
            : [];
    }

    /// <summary>
    /// Shares only the documents the acting user owns, and with each other participant only those
    /// they cannot already read, one request per participant. Example: documents {1,2,3}, the user
    /// owns {1,2}, and a participant can read {2}, so only {1} is shared with that participant.
    /// </summary>
    private void ShareMaterialsWithParticipants(
        long eventId,
        List<long> documentIds,
        List<User> participants,
        User user)
    {
        // Returns early on an empty document list or an empty participant list, so no rights
        // checks run.
        if (!documentIds.FastAny() || !participants.FastAny())
        {
            return;
        }

        var sharedDocumentIds = _documentService.HasRightsToDocuments(user, AccessType.Owner, documentIds);
        if (!sharedDocumentIds.FastAny())
        {
            return;
        }

        foreach (var participant in participants.Where(x => x.Id != user.Id))
        {
            var existingIds = _documentService.HasRightsToDocuments(participant, AccessType.Read, sharedDocumentIds);
            var idsToShare = sharedDocumentIds.Except(existingIds).ToList();
            if (idsToShare.Count == 0)
            {
                continue;
            }

            ShareMaterials(eventId, idsToShare, participant.Id, user);
        }
    }

    /// <summary>
    /// Grants Read access with notification to a single participant. An ApiException is logged as a
    /// warning and swallowed, so one failed grant does not stop the remaining participants or the
    /// calling save. Other exception types propagate.
    /// </summary>
    private void ShareMaterials(
        long eventId,
        List<long> documentIds,
        long participantId,
        User user)
    {
        try
        {
            _documentService.ShareEntityWithDlp(new ShareEntityRequest
            {
                Ids = documentIds,
                UserIds = [participantId],
                EntityType = EntityTypes.Document,
                Type = AccessType.Read,
                Notify = true,
                User = user,
                ApiContext = user.ApiContext
            });
        }
        catch (ApiException ex)
        {
            if (_logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning(ex,
                    "Не удалось выдать участнику {ParticipantId} доступ к материалам события {EventId}",
                    participantId, eventId);
            }
        }
    }

    /// <summary>
    /// Every save through this method sanitizes the user text fields first and mutates the passed
    /// item. The source string only labels the log entry.
    /// </summary>
    private void SaveEvent(EventDetail item, ISessionContext dbContext, string source)
    {
        SanitizeUserHtmlFields(item);
        _eventRepository.Save(item, dbContext);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Event saved from {Source} Uid:{ItemUid};{ItemId};CalendarId:{ItemCalendarId};RecurrenceDt:{ItemRecurrenceDt}",
                source, item.Uid, item.Id, item.CalendarId, item.RecurrenceDt);
        }
    }

    /// <summary>
    /// Sanitizes in place; null fields stay null because SanitizeUserHtml passes null through.
    /// </summary>
    private void SanitizeUserHtmlFields(EventDetail item)
    {
        item.Name = SanitizeUserHtml(item.Name);
        item.Description = SanitizeUserHtml(item.Description);
        item.Address = SanitizeUserHtml(item.Address);
        item.Place = SanitizeUserHtml(item.Place);
    }

    /// <summary>
    /// Returns the same instance after mutating it, or null for a null model.
    /// </summary>
    private EventDataModel SanitizeEventModel(EventDataModel model)
    {
        if (model == null)
        {
            return null;
        }

        model.Name = SanitizeUserHtml(model.Name);
        model.Description = SanitizeUserHtml(model.Description);
        model.Address = SanitizeUserHtml(model.Address);
        model.Place = SanitizeUserHtml(model.Place);

        return model;
    }

    private string SanitizeUserHtml(string value)
    {
        return value == null ? null : _xssProtectionService.Sanitize(value);
    }
    
    /// <summary>
    /// Removes duplicate participants by entity id plus entity type and keeps the first occurrence
    /// of each. Two entries with EntityId 5 and the same type collapse to one. The same id with
    /// different types stays as two entries. A null input returns null rather than an empty list.
    /// </summary>
    private static List<EventParticipant> GetDistinctParticipants(IEnumerable<EventParticipant> participants)
    {
        return participants == null
            ? null
            : participants
                .GroupBy(GetParticipantKey)
                .Select(x => x.First())
                .ToList();
    }
    
	
	/// <summary>
	/// Null participants all map to the empty key, so several nulls collapse into a single null
	/// entry. A non-null participant always yields a key containing the underscore, so it never
	/// shares that empty key.
	/// </summary>
	private static string GetParticipantKey(EventParticipant participant)
	{
		return participant != null
			? $"{participant.EntityId}_{(int)participant.EntityType}"
			: string.Empty;
	}
	
    /// <summary>
    /// Deletes the detail events of exceptions that were edited or moved, then calls the exception
    /// repository's Delete with the recurring id. Exceptions that only remove an occurrence have no
    /// detail event to delete here.
    /// </summary>
    private void DeleteRecurrences(long recurringId, ISessionContext context)
    {
        var exceptions = _eventExceptionRepository.GetByRecurringIds(new List<long> { recurringId }, context);
        foreach (var exception in exceptions)
        {
            if (exception.IsEditedOrMoved)
            {
                if (exception.DetailId != null)
                {
                    _eventRepository.Delete(exception.DetailId.Value, context);
                }
            }
        }

        _eventExceptionRepository.Delete(recurringId, context);
    }

    /// <summary>
    /// Requires the session's main calendar and uses it when master.CalendarId is 0. It then stamps
    /// the session's source type, creates the event details with all of the master's participants,
    /// and replays the supplied exceptions.
    /// </summary>
    public void CreateMasterEvent(EventDetail master, EventModificationSession session)
    {
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(session);

        if (session.MainCalendar == null)
        {
            throw new ApiException(
                ApiStatusCode.StatusBadRequest400,
                $"Main calendar not found for user {master.OwnerId}");
        }

        if (master.CalendarId == 0)
        {
            master.CalendarId = session.MainCalendar.Id;
        }

        master.SourceType = session.SourceType;
        var items = new CreateEventDetailContext
        {
            Master = master,
            AddParticipants = master.Participants
        };
        
        CreateEventDetails(items, session.EventOwner, master.CalendarId, session.Notifies, session);
        if (master.Exceptions != null)
        {
            // Notifications are switched off while exceptions are replayed and the previous
            // channels are restored afterwards, so replaying exceptions sends no extra
            // notifications.
            var notifies = session.Notifies;
            session.Notifies = NotifyChannels.None;
            
            foreach (var exeptionDetail in master.Exceptions)
            {
                // Exceptions without a StartDate are ignored. A deleted or canceled flag wins over
                // an attached detail, and a non-deleted exception without a detail is skipped.
                if (exeptionDetail.StartDate != null)
                {
                    if (exeptionDetail.IsDeletedOrCanceled)
                    {
                        CreateException(master, exeptionDetail.StartDate.Value, EventStatus.Deleted, session);
                    }
                    else if (exeptionDetail.Detail != null)
                    {
                        // An overriding occurrence is always placed in the master's calendar,
                        // whatever calendar its detail carried.
                        exeptionDetail.Detail.CalendarId = master.CalendarId;
                        CreateEventRecurrence(master, exeptionDetail.Detail, session);
                    }
                }
            }

            session.Notifies = notifies;
        }
    }

    /// <summary>
    /// Applies recurrence changes first, then checks rights for a calendar move, then updates the
    /// event details. If it returns, it returns true; failed rights checks throw instead.
    /// </summary>
    public bool UpdateMasterEvent(EventDetail master, EventDetail prev, EventModificationSession session)
    {
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(prev);
        ArgumentNullException.ThrowIfNull(session);

        // When the calendar changes, the session is switched to the old calendar and then to the
        // new one, so it ends on the destination.
        session.ChangeCalendar(prev.CalendarId);
        if (master.CalendarId != prev.CalendarId)
        {
            session.ChangeCalendar(master.CalendarId);
        }
        
        // Turning a recurring event into a single one removes the edited occurrences, the
        // exception records and the recurring rule, and detaches the rule from master.
        if (master.Type == EventRecurringType.None)
        {
            if (prev.Type != EventRecurringType.None)
            {
                if (prev.RecurringId != null)
                {
                    DeleteRecurrences(prev.RecurringId.Value, session.DbContext);
                    _eventRepository.DeleteRecurring(prev.RecurringId.Value, session.DbContext);
                    master.RecurringId = null;
                    master.Recurring = null;
                }
            }
        }
        else
        {
            // When Type is not None, master.Recurring must be non-null, or this call throws a
            // NullReferenceException.
            if (!master.Recurring.Equals(prev.Recurring))
            {
                if (prev.Recurring != null)
                {
                    // When the rule changed, exceptions tied to the old rule and their edited
                    // detail events are removed; the recurring record itself is not deleted here.
                    DeleteRecurrences(prev.Recurring.Id, session.DbContext);
                }
            }
            else
            {
                // Sessions whose SourceType is None skip the exception sync and
                // EventOperations.Update entirely.
                if (session.SourceType != EventSourceType.None)
                {
                    if (master.Exceptions != null && prev.Recurring != null)
                    {
                        var prevExceptions = _eventExceptionRepository.GetByRecurringIds(new List<long> { prev.Recurring.Id }, session.DbContext);
                        foreach (var exception in master.Exceptions)
                        {
                            // Only incoming deletions or cancellations with a start date are
                            // synced; edited occurrences are not handled in this loop.
                            if (!exception.StartDate.HasValue || !exception.IsDeletedOrCanceled)
                            {
                                continue;
                            }
                            
                            // A deletion is added only if no stored deleted or canceled exception
                            // has the same StartDate, so repeating an update does not duplicate
                            // it.
                            if (!prevExceptions.Exists(x => x.StartDate.HasValue && x.StartDate.Value == exception.StartDate.Value && x.IsDeletedOrCanceled))
                            {
                                var newException = new EventException
                                {
                                    StartDate = exception.StartDate.Value,
                                    EndDate = exception.StartDate.Value.AddHours(1),
                                    FromRecurringId = prev.Recurring.Id,
                                    OwnerId = session.EventOwner.Id,
                                    Status = EventStatus.Deleted
                                };
                                
                                _eventExceptionRepository.Save(newException, session.DbContext);
                            }
                        }
                    }

                    // Loads all of the owner's rows sharing the Uid, which are the master and its
                    // occurrences, for EventOperations.Update to reconcile.
                    var existingEvents = _eventRepository.GetEvent(master.Uid, session.EventOwner.Id, session.DbContext);
                    EventOperations.Update(master, existingEvents, this, prev, session);
                }
            }
        }
        
        // A calendar move needs Owner rights on the event and on the target calendar; either
        // failure throws a 406 error. These checks run after the recurrence writes above.
        if (prev.CalendarId != master.CalendarId)
        {
            if (HasRights(master.Id, session.EventOwner, AccessType.Owner) == false)
            {
                throw new ApiException(ApiStatusCode.StatusNotAcceptable406, $"User does not have access rights to Event id {master.Id}");
            }
            
            if (_calendarService.HasRightsCalendar(master.CalendarId, session.EventOwner, AccessType.Owner) == false)
            {
                throw new ApiException(ApiStatusCode.StatusNotAcceptable406, $"User does not have access rights to calendarId {master.CalendarId}");
            }
        }
        
        UpdateEventDetails(master, prev, session.EventOwner, session.Notifies, session);

        return true;
    }
    
    /// <summary>
    /// The master is the row with no RecurrenceDt. It may be null, in which case the remaining rows
    /// are still hard-deleted.
    /// </summary>
    public void DeleteMasterEvent(string uid, EventModificationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var existed = this._eventRepository.GetEvent(uid, session.EventOwner.Id, session.DbContext);
        var master = existed.FirstOrDefault(x => x.RecurrenceDt == null);
        DeleteMasterEventInternal(master, existed, session);
    }

    /// <summary>
    /// Soft-cancels the series. A missing series or master is a no-op, and so is a stale sequence:
    /// a sequence of 2 against master.Sequence 3 is ignored, while an equal sequence or no sequence
    /// proceeds.
    /// </summary>
    public void CancelMasterEvent(string uid, int? sequence, EventModificationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var existed = _eventRepository.GetEvent(uid, session.EventOwner.Id, session.DbContext);
        if (existed.Count == 0)
        {
            return;
        }

        var master = existed.FirstOrDefault(x => x.RecurrenceDt == null);
        if (master == null)
        {
            return;
        }

        if (sequence.HasValue && sequence.Value < master.Sequence)
        {
            return;
        }

        DeleteMasterEventInternal(master, existed, session, hardDelete: false);
    }

    /// <summary>
    /// Picks the calendar from the master or, failing that, from the first row, and returns when
    /// there is nothing to process. It collects every id to remove, including the detail events of
    /// the master's exceptions. It declines participation or notifies, then either hard-deletes or
    /// marks each row cancelled.
    /// </summary>
    private void DeleteMasterEventInternal(
        EventDetail master,
        List<EventDetail> existed,
        EventModificationSession session,
        bool hardDelete = true)
    {

        if (master != null)
        {
            session.ChangeCalendar(master.CalendarId);
            // Both public callers pass the loaded list, so this reload only runs when null is
            // passed with a master.
            existed ??= _eventRepository.GetEvent(master.Uid, session.EventOwner.Id, session.DbContext);
        }
        else if (existed.Count > 0)
        {
            session.ChangeCalendar(existed[0].CalendarId);
        }
        else
        {
            return;
        }

        var eventIds = existed.Select(x => x.Id).ToList();
        if (master?.Recurring != null && master.Recurring.Id != 0)
        {
            var exceptions = _eventExceptionRepository.GetByRecurringIds([master.Recurring.Id], session.DbContext);
            foreach (var exception in exceptions)
            {
                // Adds exception detail events that are not already among the loaded rows; null
                // and 0 ids are skipped.
                if (exception.DetailId.HasValue && exception.DetailId.Value != 0 && !eventIds.Contains(exception.DetailId.Value))
                {
                    eventIds.Add(exception.DetailId.Value);
                }
            }
        }

        var isDeclined = false;
        // When the owner has a contact and is not the organizer, they decline the whole series
        // instead of the organizer's event being removed for everyone. The isDeclined flag then
        // suppresses the NotVisit reaction below.
        if (session.EventOwner.ContactId != null)
        {
            var processEvent = master ?? existed.FirstOrDefault();
            if (processEvent?.OrganizerId != null && session.EventOwner.Contact.Id != processEvent.OrganizerId.Value)
            {
                DeclineParticipation(processEvent, session, EventActionRange.Full, processEvent.StartDate);
                isDeclined = true;
            }
        }

        // Notifications are sent only when the Stickers channel flag is set on the session.
        if (session.Notifies.HasFlag(NotifyChannels.Stickers))
        {
            if (master != null)
            {
                if (master.OrganizerId.HasValue)
                {
                    // The organizer deleting the event sends a cancellation to the participants
                    // stored for the master.
                    if (session.EventOwner.Contact.Id == master.OrganizerId)
                    {
                        var participants = _eventRepository.GetParticipants(master.Id, session.DbContext);
                        _calendarEventNotificationDispatcher.SendCancellation(master, participants, session.EventOwner, session.DbContext);
                    }
                    else if (!isDeclined)
                    {
                        _calendarEventNotificationDispatcher.SendReaction(master, session.EventOwner.Contact.Id, AttendingType.NotVisit, session, null);
                    }
                }
            }
            else if (!isDeclined && existed.Count > 0)
            {
                _calendarEventNotificationDispatcher.SendReaction(existed[0], session.EventOwner.Contact.Id, AttendingType.NotVisit, session, null);
            }
        }

        if (hardDelete)
        {
            foreach (var id in eventIds)
            {
                _eventRepository.Delete(id, session.DbContext);
            }

            // Stored notifications for every collected id are removed together with the events.
            _userEventNotificationsRepository.DeleteByEvents(eventIds, session.DbContext);

            if (master != null)
            {
                if (master.Recurring != null)
                {
                    // Events whose OriginalId is the master are the participant copies made by
                    // AddEventsToParticipants. Each one is kept as a Deleted event and is given a
                    // recurring record saved from a clone of the master's rule, so it keeps its
                    // pattern after the master is removed.
                    var recurring = master.Recurring.Clone();
                    var traceableEvents = _eventRepository.GetEvents(new EventDataRequest
                        {
                            OriginalId = master.Id
                        }, session.DbContext);
                        
                    foreach (var traceableEvent in traceableEvents)
                    {
                        // Id is reset to 0 before each Save, and the returned record's Id is
                        // assigned to the event. With three derived events, Save is called three
                        // times and each event gets the record returned for it.
                        recurring.Id = 0;
                        recurring = _eventRecurringRepository.Save(recurring, SaveEventRecurringOptions.Full, session.DbContext);
                        traceableEvent.RecurringId = recurring.Id;
                        traceableEvent.Status = EventStatus.Deleted;
                        SaveEvent(traceableEvent, session.DbContext, "DeleteMasterEventInternal");
                    }
                }
                
                _eventRepository.Delete(master.Id, session.DbContext);
                _userEventNotificationsRepository.DeleteByEvents([master.Id], session.DbContext);
            }
        }
        else
        {
            // All rows share one cancellation timestamp. The handled set stops a row from being
            // marked twice, and null rows are skipped.
            var now = DateTime.UtcNow;
            var handled = new HashSet<long>();
            foreach (var existedEvent in existed)
            {
                if (existedEvent != null && handled.Add(existedEvent.Id))
                {
                    MarkEventCancelled(existedEvent, now, session);
                }
            }

            // The master is usually among the loaded rows and so is already handled; this only
            // marks it when it was not in the list.
            if (master != null && handled.Add(master.Id))
            {
                MarkEventCancelled(master, now, session);
            }
        }
    }
}
