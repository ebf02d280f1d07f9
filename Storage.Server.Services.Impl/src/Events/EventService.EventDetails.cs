/*
 * Creates, updates, moves and merges stored calendar events, keeping participants, attendance
 * records, reminder notifications, attachment materials and notification emails in step with each
 * change. CreateEventDetails saves a new event, then copies it to participants, stores attendees,
 * dispatches emails and uploads attachments through SaveAttachmentsInternal. UpdateEventDetails
 * copies identity from the stored original, saves, reconciles attendees, diffs participants with
 * GetOriginalParticipants, cleans up removed users and hands the three participant lists to
 * NotifyAttendeesByEmail. Move shifts a single event or a whole series by a time difference.
 * MergeWithExistingEvent fills unset fields of an incoming event from a stored event with the same
 * Uid. Every repository call uses the session's DbContext, so all of an operation's writes share
 * one context.
 */
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Events;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Users;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.FileGroups.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Storage.Server.Common.Consts;

namespace Storage.Server.Services.Impl.Events;

public sealed partial class EventService : IEventService
{
    #region Methods

    /// <summary>
    /// Shifts an event by the difference between the target and the current start. A series
    /// (non-None type with a Recurring rule) moves its rule window, every exception and each edited
    /// child event by that difference. Otherwise the start and duration are copied from the target
    /// and the owner's reminders are shifted. Both paths then reset attendance and send an update.
    /// </summary>
    private void Move(EventDetail @event, EventDetail to, long duration, EventModificationSession session)
    {
        // Example: current start 10:00 and target 12:30 give a diff of 2h30m, which is added to
        // every date shifted below.
        TimeSpan diff = to.StartDate - @event.StartDate;
        // With no change to start or duration the method returns before anything is saved,
        // attendance is reset or an update is sent.
        if (diff == TimeSpan.Zero && @event.DurationInSeconds == to.DurationInSeconds) return;

        if (@event.Type != EventRecurringType.None && @event.Recurring != null)
        {
            // Exceptions are loaded into one list so the loop can shift them in memory and they
            // can be saved together after the loop.
            List<EventException>? exceptions = _eventExceptionRepository.GetByRecurringIds(new() { @event.Recurring.Id }, session.DbContext);
            foreach (EventException ex in exceptions)
            {
                ex.StartDate = ex.StartDate + diff;
                ex.EndDate = ex.EndDate + diff;
                // A child event is shifted only if the exception is edited or moved, has a
                // non-zero DetailId and that event exists; only its start moves, and its duration
                // is kept.
                if (ex.IsEditedOrMoved && ex.DetailId is { } detailId and not 0L && _eventRepository.GetEvent(detailId, session.DbContext) is { } childEvent)
                {
                    childEvent.StartDate += diff;
                    _eventRepository.SaveTime(childEvent, session.DbContext);
                }
            }

            @event.Recurring.StartDate += diff;
            @event.Recurring.EndDate += diff;
            // The series path takes its duration from the duration argument, whereas the other
            // path takes it from the target.
            @event.DurationInSeconds = duration;
            @event.StartDate += diff;
            // Saves run in order: the full recurrence rule, then only the dates of the exceptions,
            // then the event's time.
            _eventRecurringRepository.Save(@event.Recurring, SaveEventRecurringOptions.Full, session.DbContext);
            _eventExceptionRepository.Save(exceptions, EventExceptionSaveOptions.Date, session.DbContext);
            _eventRepository.SaveTime(@event, session.DbContext);
        }
        else
        {
            // This path also runs for a recurring type that has no Recurring rule loaded.
            @event.DurationInSeconds = to.DurationInSeconds;
            @event.StartDate = to.StartDate;
            _eventRepository.SaveTime(@event, session.DbContext);
            IUserEventNotificationsRepository userEventNotificationRepository = _userEventNotificationsRepository;
            List<UserEventNotification> notifications = userEventNotificationRepository.GetByEvent(new() { @event.Id }, @event.OwnerId, true, session.DbContext);
            foreach (UserEventNotification notification in notifications)
            {
                // Reminders keep their offset from the start: a reminder at 9:45 for a 10:00 event
                // moved to 11:00 becomes 10:45.
                notification.NotifyAt += diff;
                _userEventNotificationsRepository.Update(notification, session.DbContext);
            }
        }

        long eventId = @event.Id;
        // Participants are reloaded from storage, so the update goes to the stored list rather
        // than to whatever the caller passed.
        @event.Participants = _eventRepository.GetParticipants(eventId, session.DbContext);
        foreach (EventAttending attending in _attendingRepository.GetByEvents([eventId], null, session.DbContext))
        {
            // After a move only the owner's attendance record survives, with its start reset to
            // the target; every other contact's response is deleted.
            if (attending.ContactId != session.EventOwner.Contact.Id)
            {
                _attendingRepository.Delete(attending.Id, attending.ContactId, session.DbContext);
            }
            else
            {
                attending.StartDate = to.StartDate;
                _attendingRepository.Save(attending, session.DbContext);
            }
        }

        _calendarEventNotificationDispatcher.SendUpdate(to, @event, @event.Participants, session.EventOwner, session.DbContext);
    }
    /// <summary>
    /// Finds the stored event with the candidate's Uid and owner that matches its occurrence: the
    /// same RecurrenceDt when the candidate has one, otherwise the one without a RecurrenceDt. On a
    /// match the candidate takes the stored Id and fills its unset fields from it. It returns the
    /// same candidate instance, changed in place.
    /// </summary>
    private EventDetail MergeWithExistingEvent(EventDetail candidate, EventModificationSession session, List<EventDetail>? existing = null)
    {
        // A null candidate, or one with a blank Uid, is returned unchanged without a query.
        if (candidate == null || string.IsNullOrWhiteSpace(candidate.Uid)) return candidate;

        // A caller that has already loaded the events can pass them in to skip the query; an empty
        // list passed in returns the candidate at once.
        existing ??= _eventRepository.GetEvent(candidate.Uid, candidate.OwnerId, session.DbContext);
        if (existing == null || existing.Count == 0) return candidate;

        EventDetail existingEvent = candidate.RecurrenceDt != null
            ? existing.FirstOrDefault(x => x.RecurrenceDt.HasValue && x.RecurrenceDt.Value == candidate.RecurrenceDt.Value)!
            : existing.FirstOrDefault(x => x.RecurrenceDt == null)!;

        // No match, or a match that belongs to a different original event, leaves the candidate
        // untouched.
        if (existingEvent == null || IsLinkToOtherEvent(candidate, existingEvent)) return candidate;

        // Taking the stored Id points the candidate at the stored row.
        candidate.Id = existingEvent.Id;
        // A zero Id counts as unset here, while the nullable fields below count only null as
        // unset.
        candidate.OriginalId = candidate.OriginalId != 0 ? candidate.OriginalId : existingEvent.OriginalId;
        candidate.CalendarId = candidate.CalendarId != 0 ? candidate.CalendarId : existingEvent.CalendarId;
        candidate.ParentId ??= existingEvent.ParentId;
        candidate.TimeZoneId ??= existingEvent.TimeZoneId;
        candidate.EndTimeZoneId ??= existingEvent.EndTimeZoneId;
        candidate.OrganizerId ??= existingEvent.OrganizerId;
        candidate.Description ??= existingEvent.Description;
        candidate.Place ??= existingEvent.Place;
        candidate.Address ??= existingEvent.Address;
        candidate.Name ??= existingEvent.Name;
        candidate.GeoId ??= existingEvent.GeoId;
        // Sequence never goes down: a candidate at 3 merged with a stored 5 ends at 5.
        candidate.Sequence = Math.Max(candidate.Sequence, existingEvent.Sequence);
        // A zero duration counts as unset and takes the stored duration.
        candidate.DurationInSeconds = candidate.DurationInSeconds == 0 ?
            existingEvent.DurationInSeconds : candidate.DurationInSeconds;
        candidate.CancelledAt ??= existingEvent.CancelledAt;
        candidate.IsAllDay ??= existingEvent.IsAllDay;
        // These flags are ORed, so a merge can set them but never clear them.
        candidate.IsPrivate = candidate.IsPrivate || existingEvent.IsPrivate;
        candidate.HasMaterials = candidate.HasMaterials || existingEvent.HasMaterials;
        candidate.Timestamp ??= existingEvent.Timestamp;
        candidate.LastModificationDate ??= existingEvent.LastModificationDate;
        candidate.AccessType ??= existingEvent.AccessType;
        candidate.CreatorId ??= existingEvent.CreatorId;
        candidate.RecurrenceDt ??= existingEvent.RecurrenceDt;
        // The rule and its id are borrowed only together, and only when the candidate has no rule
        // of its own.
        if (candidate.Recurring == null && existingEvent.Recurring != null)
        {
            candidate.RecurringId ??= existingEvent.RecurringId;
            candidate.Recurring = existingEvent.Recurring;
        }
        if (candidate.Participants == null) candidate.Participants = existingEvent.Participants;
        if (candidate.ParticipantContacts == null) candidate.ParticipantContacts = existingEvent.ParticipantContacts;
        // HasParticipant is only raised to true here and is never lowered.
        if (candidate.HasParticipant == false && existingEvent.HasParticipant) candidate.HasParticipant = true;
        // A CalDav candidate takes on the stored source type when that type differs; other source
        // types are kept.
        if (candidate.SourceType == EventSourceType.CalDav && existingEvent.SourceType != EventSourceType.CalDav)
        {
            candidate.SourceType = existingEvent.SourceType;
        }
        return candidate;
    }

    /// <summary>
    /// True only when both OriginalIds are positive and differ: 7 against 9 is true, while 0
    /// against 9 is false, so a missing OriginalId never blocks a merge.
    /// </summary>
    private static bool IsLinkToOtherEvent(EventDetail candidate, EventDetail matched)
    {
        return candidate.OriginalId > 0
            && matched.OriginalId > 0
            && candidate.OriginalId != matched.OriginalId;
    }

    /// <summary>
    /// Saves the recurrence of a recurring context, or the master otherwise, as a new event for the
    /// user. It then spreads the event to participants, stores attendees, sends emails by the
    /// requested channels and, for some sources, uploads attachments.
    /// </summary>
    private void CreateEventDetails(CreateEventDetailContext context, User user, long calendarId, NotifyChannels notifies, EventModificationSession session)
    {
        session.ChangeCalendar(calendarId);
        EventDetail item = context.Master;
        if (context.IsRecurring)
        {
            item = context.Recurrence;
        }

        item.OwnerId = user.Id;
        if (item.CalendarId == 0)
        {
            item.CalendarId = session.MainCalendar.Id;
        }

        // Resetting the Id makes the event save as a new row even when the context carried an Id.
        item.Id = 0;
        // A non-recurring event drops any rule. A recurring one without a rule is rejected with
        // BadRequest before anything is saved.
        if (item.Type == EventRecurringType.None)
        {
            item.Recurring = null;
        }
        else if (item.Recurring == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "It is not allowed to create recurring events without recurrence rules.");
        }

        if (item.IsAllDay.HasValue)
        {
            if (item.IsAllDay.Value == true)
            {
                item.StartDate = item.StartDate.Date;

                // The duration is rounded to whole days with Math.Round's default rounding to
                // even: 90000 s gives 1 day, 129600 s (1.5 days) gives 2 days and 216000 s (2.5
                // days) also gives 2 days.
                item.DurationInSeconds = (long)Math.Round(item.DurationInSeconds / (double)TimeSpan.SecondsPerDay) * TimeSpan.SecondsPerDay;
            }
        }

        // This only sets the flag; the files themselves are uploaded at the end, and only for some
        // sources.
        if (item.Attachments.FastAny()) item.HasMaterials = true;

        SaveEvent(item, session.DbContext, nameof(CreateEventDetails));
        LogUserAction(user, item, UserActionType.AddEvent);
        if (item.Participants?.Count > 0)
        {
            // Duplicates are removed after the save. A null result from GetDistinctParticipants
            // becomes an empty list.
            item.Participants = GetDistinctParticipants(item.Participants) ?? [];
            if (item.Participants.FastAny())
            {
                // Only these four sources copy the event to participants; for any other source,
                // attendees and emails below are still handled.
                switch (session.SourceType)
                {
                    case EventSourceType.UI:
                    case EventSourceType.CalDav:
                    case EventSourceType.Exchange:
                    case EventSourceType.Api:
                        AddEventsToParticipants(item, user, session);
                        break;
                }

                if (item.Attendees != null)
                {
                    foreach (EventAttending attendee in item.Attendees)
                    {
                        // Each attendee is stored as a new row linked to item.Id as it stands
                        // after SaveEvent.
                        attendee.Id = 0;
                        attendee.EventId = item.Id;
                        _attendingRepository.Save(attendee, session.DbContext);
                    }
                }

                // Emails are reached only inside the participant branch, so an event whose own
                // list is empty sends none, even if the context lists have entries. The context
                // lists are deduplicated separately from the item's list.
                if (notifies.HasFlag(NotifyChannels.Email))
                {
                    if (context.Participants.FastAny())
                    {
                        context.Participants = GetDistinctParticipants(context.Participants);
                        _calendarEventNotificationDispatcher.SendUpdate(item, context.Master, context.Participants, user, session.DbContext);
                    }

                    if (context.AddParticipants.FastAny())
                    {
                        context.AddParticipants = GetDistinctParticipants(context.AddParticipants);
                        _calendarEventNotificationDispatcher.SendInvitation(item, context.AddParticipants, user, session.DbContext);
                    }

                    if (context.RemovedParticipants.FastAny())
                    {
                        context.RemovedParticipants = GetDistinctParticipants(context.RemovedParticipants);
                        _calendarEventNotificationDispatcher.SendCancellation(item, context.RemovedParticipants, user, session.DbContext);
                    }
                }
            }
        }

        // Uploading needs item.Id, so it runs after the save; UI-sourced events skip it.
        if (session.SourceType is EventSourceType.Api or EventSourceType.CalDav or EventSourceType.Exchange)
        {
            SaveAttachmentsInternal(item, user);
        }
    }

    /// <summary>
    /// Uploads each attachment as a document into the user's CalendarMaterials directory, with
    /// existing-document, size, version-expiry and quota checks. It links each upload to the event
    /// through the first entry of the request's Result. The directory is looked up again for every
    /// attachment.
    /// </summary>
    private void SaveAttachmentsInternal(EventDetail item, User user)
    {
        if (item.Attachments.FastAny())
        {
            foreach (EmailMessageAttachment attachment in item.Attachments)
            {
                UploadDocumentRequest request = new()
                {
                    Checks = FileUploadChecks.ExistingDocumentCheck |
                             FileUploadChecks.FileSizeCheck |
                             FileUploadChecks.VersionExpireDaysCheck |
                             FileUploadChecks.QuotaCheck,
                    User = user,
                    DirectoryId = _directoryService.GetDirectory(DirectoryType.CalendarMaterials, user).Id,
                    File = new()
                    {
                        Stream = attachment.Stream,
                        File = new()
                        {
                            OwnerId = user.Id,
                            Name = attachment.FileName,
                            Size = attachment.Stream.Length,
                            MimeType = attachment.MimeType
                        }
                    },
                    Result = new()
                };

                _documentService.Upload(request);
                _eventRepository.AddMaterial(request.Result[0].Id, item.Id);
            }
        }
    }

    /// <summary>
    /// Overwrites the stored event with the incoming detail: Id and Uid always come from the
    /// original, while RecurrenceDt and OrganizerId are filled only when null. HasMaterials is
    /// recomputed from storage, ignoring the incoming value. After saving, it reconciles attendees,
    /// applies the participant changes and sends emails.
    /// </summary>
    private void UpdateEventDetails(EventDetail newEventDetail, EventDetail original, User user, NotifyChannels notifies, EventModificationSession session)
    {
        newEventDetail.Id = original.Id;
        newEventDetail.Uid = original.Uid;
        newEventDetail.RecurrenceDt ??= original.RecurrenceDt;
        newEventDetail.OrganizerId ??= original.OrganizerId;
        // The new rule carries the stored rule's Id only when both sides have a rule.
        if (newEventDetail.Recurring != null && original.Recurring != null) newEventDetail.Recurring.Id = original.Recurring.Id;
        // All-day events are snapped to midnight and whole days, as on creation.
        if (newEventDetail.IsAllDay is { } isAllDay && isAllDay)
        {
            newEventDetail.StartDate = newEventDetail.StartDate.Date;

            newEventDetail.DurationInSeconds = (long)Math.Round(newEventDetail.DurationInSeconds / (double)TimeSpan.SecondsPerDay) * TimeSpan.SecondsPerDay;
        }

        ISessionContext dbContext = session.DbContext;
        newEventDetail.HasMaterials = _eventRepository.HasMaterials(newEventDetail.Id, dbContext);
        // Example: an original at 4 is saved as 5. A CalDav update keeps the incoming Sequence
        // instead.
        if (session.SourceType != EventSourceType.CalDav) newEventDetail.Sequence = original.Sequence + 1;

        SaveEvent(newEventDetail, dbContext, nameof(UpdateEventDetails));
        if (newEventDetail.Attendees != null)
        {
            // Attendees are matched by ContactId. A match is saved only when Equals reports a
            // difference, copying its dates and type, and an unmatched attendee is saved as given.
            // Stored attendees missing from the new list are left in place.
            var currentDbAttends = _attendingRepository.GetByEvents([newEventDetail.Id], null, dbContext);
            foreach (EventAttending attendee in newEventDetail.Attendees)
            {
                var dbAttend = currentDbAttends.FirstOrDefault(x => x.ContactId == attendee.ContactId);
                if (dbAttend != null)
                {
                    if (!EventAttending.Equals(dbAttend, attendee))
                    {
                        dbAttend.StartDate = attendee.StartDate;
                        dbAttend.EndDate = attendee.EndDate;
                        dbAttend.Type = attendee.Type;
                        _attendingRepository.Save(dbAttend, dbContext);
                    }
                }
                else
                {
                    _attendingRepository.Save(attendee, dbContext);
                }
            }
        }

        List<EventParticipant> addedParticipants = new();
        List<EventParticipant> removedParticipants = new();
        // Holds the keys of participants already counted as added, so each key is added once.
        HashSet<string> addedParticipantKeys = new();
        List<EventParticipant> originalParticipants = GetOriginalParticipants(
            newEventDetail,
            original,
            dbContext,
            addedParticipantKeys,
            addedParticipants,
            removedParticipants);
        if (addedParticipants.Count > 0)
        {
            AddEventsToParticipants(newEventDetail, user, session,addedParticipants);

        }
        if (removedParticipants.Count > 0)
        {
            // Only Contact entries are mapped to users. Each such user who holds a linked copy of
            // the event (same Uid, OriginalId above 0) loses the reminders on that copy. The
            // event's links to all these users are then deleted.
            List<long> removedContactIds = removedParticipants.Where(x => x.EntityType == EntityTypes.Contact).Select(x => x.EntityId).Distinct().ToList();
            List<User> removedContactUsers = _userService.GetByContactIds(removedContactIds);
            if (removedContactUsers.Count > 0)
            {
                foreach (User removedUser in removedContactUsers)
                {
                    EventDetail? removedUserEvent = _eventRepository.GetEvent(newEventDetail.Uid, removedUser.Id, dbContext).FirstOrDefault();
                    if (removedUserEvent != null && removedUserEvent.OriginalId > 0)
                    {
                        _userEventNotificationsRepository.DeleteByEvents([removedUserEvent.Id], removedUser.Id, dbContext);
                    }
                }

                _eventRepository.DeleteEventLinks(newEventDetail.Id, removedContactUsers.Select(x => x.Id).ToList(), dbContext);
            }

            // Participant rows are removed by EntityId under the Contact entity type.
            _eventRepository.RemoveParticipants(newEventDetail.Id, removedParticipants.Select(x => x.EntityId).ToList(), EntityTypes.Contact, dbContext);
        }

        // Emails go out only after every database change above.
        NotifyAttendeesByEmail(
            newEventDetail,
            original,
            user,
            session.EventModifier,
            notifies,
            dbContext,
            originalParticipants,
            addedParticipants,
            removedParticipants);
    }

    /// <summary>
    /// Does nothing unless the Email channel is requested. Remaining original participants get an
    /// update, added ones an invitation, and removed ones a cancellation built from the original
    /// event.
    /// </summary>
    private void NotifyAttendeesByEmail(
        EventDetail newEventDetail,
        EventDetail original,
        User user,
        User modifierUser,
        NotifyChannels notifies,
        ISessionContext dbContext,
        List<EventParticipant> originalParticipants,
        List<EventParticipant> addedParticipants,
        List<EventParticipant> removedParticipants)
    {
        if (notifies.HasFlag(NotifyChannels.Email))
        {
            // Missing attendees are loaded from storage. An original without attendees gets a copy
            // of the new ones, so both sides hold the same attendees.
            newEventDetail.Attendees ??= _eventAttendingRepository.GetByEvents(new() { newEventDetail.Id }, null, dbContext);
            if (original.Attendees == null)
            {
                original.Attendees = new();
                original.Attendees.AddRange(newEventDetail.Attendees);
            }

            // Null entries mark participants that were removed and are dropped from the update
            // list.
            List<EventParticipant> participants = originalParticipants.Where(x => x is not null)!.ToList();
            if (participants.FastAny())
            {
                _calendarEventNotificationDispatcher.SendUpdate(
                    newEventDetail,
                    original,
                    participants,
                    user,
                    dbContext,
                    modifierUser: modifierUser);
            }

            if (addedParticipants.FastAny())
            {
                _calendarEventNotificationDispatcher.SendInvitation(newEventDetail, addedParticipants, user, dbContext);
            }

            if (removedParticipants.FastAny())
            {
                _calendarEventNotificationDispatcher.SendCancellation(
                    original,
                    removedParticipants,
                    user,
                    dbContext);
            }
        }
    }

    /// <summary>
    /// Loads the stored participants, deduplicates the new list in place and fills the added and
    /// removed lists the caller passes in. It returns the stored list with removed entries replaced
    /// by null. Example: stored A, B and new B, C give added C, removed A and a result of [null,
    /// B].
    /// </summary>
    private List<EventParticipant> GetOriginalParticipants(
        EventDetail newEventDetail,
        EventDetail original,
        ISessionContext dbContext,
        HashSet<string> addedParticipantKeys,
        List<EventParticipant> addedParticipants,
        List<EventParticipant> removedParticipants)
    {
        var originalParticipants = _eventRepository.GetParticipants(original.Id, dbContext);

        List<EventParticipant>? distinctNewParticipants = GetDistinctParticipants(newEventDetail.Participants);
        if (distinctNewParticipants is not null)
        {
            newEventDetail.Participants = distinctNewParticipants;
        }

        if (newEventDetail.Participants.FastAny())
        {
            foreach (EventParticipant participant in newEventDetail.Participants)
            {
                // A match needs an original entry with the same EntityId and EntityType. Any new
                // participant that has no such entry in the original list is treated as added.
                if (originalParticipants.FirstOrDefault(x => x.EntityId == participant.EntityId && x.EntityType == participant.EntityType) is null)
                {
                    string participantKey = GetParticipantKey(participant);
                    // HashSet.Add returns false for a key already seen, so duplicates with the
                    // same key are listed once.
                    if (addedParticipantKeys.Add(participantKey))
                    {
                        addedParticipants.Add(participant);
                    }
                }
            }
        }

        for (var i = 0; i < originalParticipants.Count; i++)
        {
            EventParticipant? item = originalParticipants[i];
            if (item is null)
            {
                continue;
            }

            // This also holds when the new list is null, so every original participant then counts
            // as removed.
            if (newEventDetail.Participants?.FirstOrDefault(x => x.EntityId == item.EntityId && x.EntityType == item.EntityType) is not { } _)
            {
                removedParticipants.Add(item);
                // Nulling in place keeps the indexes of the loop intact; callers filter the nulls
                // out.
                originalParticipants[i] = null!;
            }
        }

        return originalParticipants;
    }
    #endregion
}
