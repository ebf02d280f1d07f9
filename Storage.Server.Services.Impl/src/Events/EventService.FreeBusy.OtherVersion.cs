/*
 * Answers free/busy queries for a set of contacts and records or declines a contact's attendance
 * on events. CheckIsBusy builds one busy result per contact from two sources: events in each
 * participant's main calendar, where the caller has free/busy rights or shares the participant's
 * customer, and events that list the contact as a participant. Both passes use the same helpers to
 * filter out non-blocking events, decide whether names and organizers may be shown, and turn
 * events into short entries with masked ids. SaveAttending stores one attendance record per
 * contact and range, deleting records the new answer supersedes, and DeclineParticipation builds
 * the decline range from the action range before calling it.
 */
using System;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Events;
using Storage.Server.Services.Impl.Events.Entities;
using Storage.Server.Services.Impl.Extension;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Contracts.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Internal;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Services.Impl.Events;

public sealed partial class EventService : IEventService
{
    /// <summary>
    /// Results are keyed by contact id, so the calendar pass and the participant pass merge into
    /// one item per contact. Each item's entries are deduplicated before returning.
    /// </summary>
    public List<IsBusyResponseItem> CheckIsBusy(IsBusyRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var session = _sessionProvider.Get();
        // When two requested contacts share a UserId, the first one is kept. Contacts without a
        // user are dropped here and never get calendar-based results.
        var contactsMap = _contactRepository.Get(request.ContactIds, session)
            .Where(contact => contact.UserId.HasValue)
            .GroupBy(contact => contact.UserId!.Value)
            .ToDictionary(group => group.Key, group => group.First().Id);

        // usersById keeps the first user per id in case the service returns duplicates.
        var users = _userService.GetByIds(contactsMap.Keys.ToList());
        var usersById = users
            .GroupBy(user => user.Id)
            .ToDictionary(group => group.Key, group => group.First());

        // Maps contact id to user, only for contacts whose user was actually returned; the
        // participant pass uses it to tell whether a contact has a known user.
        var usersByContactId = contactsMap
            .Where(map => usersById.ContainsKey(map.Key))
            .GroupBy(map => map.Value)
            .ToDictionary(group => group.Key, group => usersById[group.First().Key]);

        // Despite its name, the first dictionary is keyed by the main calendar id, because the
        // event pass below looks events up by CalendarId. The second holds the same access objects
        // keyed by contact id for the participant pass.
        var mainCalendarAccessByUserId = new Dictionary<long, SchedulerFreeBusyAccess>();
        var mainCalendarAccessByContactId = new Dictionary<long, SchedulerFreeBusyAccess>();
        foreach (var user in users)
        {
            if (!contactsMap.TryGetValue(user.Id, out var contactId))
            {
                continue;
            }

            // A failure while loading one user's main calendar or rights is logged and only that
            // user is skipped, so one bad account does not fail the whole request.
            try
            {
                var mainCalendar = _calendarService.GetMain(user, session);
                var accessType = _calendarService.GetAccessType(mainCalendar, request.User);
                var schedulerAccess = CanUseSchedulerFreeBusy(user, request.User);
                // A user is kept if either the calendar grants free/busy rights or the scheduler
                // rule (same customer, enabled user) applies.
                if (!accessType.HasRights(AccessType.IsFreeBusy) && !schedulerAccess)
                {
                    continue;
                }

                var freeBusyAccess = new SchedulerFreeBusyAccess(
                    mainCalendar.Id,
                    accessType,
                    schedulerAccess);
                mainCalendarAccessByUserId[mainCalendar.Id] = freeBusyAccess;
                mainCalendarAccessByContactId[contactId] = freeBusyAccess;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Can not load participant free/busy calendar. UserId: {UserId}. ContactId: {ContactId}. CurrentUserId: {CurrentUserId}", user.Id, contactId, request.User?.Id);
            }
        }

        // With no accessible calendars, GetEvents is not called at all, so an empty calendar list
        // cannot reach the query.
        var events = mainCalendarAccessByUserId.Count == 0
            ? new List<EventDataModel>()
            : GetEvents(new EventDataRequest
            {
                User = request.User,
                CalendarIds = mainCalendarAccessByUserId.Keys.ToList(),
                StartDate = request.StartDate,
                EndDate = request.EndDate,
            }, shouldLoadExceptions: false);

        // Participant rows are loaded for all requested contacts, including contacts without a
        // user, so they can still be reported busy through events they take part in.
        var eventsParticipants = _eventRepository.GetParticipants(request.ContactIds);
        var eventIds = eventsParticipants.Select(x => x.EventId).Distinct().ToList();

        // The capacity is only a sizing hint; there is at most one entry per contact.
        var isBusyResponseItems = new Dictionary<long, IsBusyResponseItem>(eventsParticipants.Count + events.Count);

        foreach (var eventDataModel in events)
        {
            // An event counts only if its owner maps to a requested contact, it blocks time, and
            // its calendar passed the access check above.
            if (contactsMap.TryGetValue(eventDataModel.OwnerId, out var contactId) &&
                IsBusyInterval(eventDataModel) &&
                mainCalendarAccessByUserId.TryGetValue(eventDataModel.CalendarId, out var schedulerAccess))
            {
                var canShowDetails = CanShowFreeBusyDetails(eventDataModel, request.User, schedulerAccess);
                if (canShowDetails)
                {
                    FillAuthor(request.User, eventDataModel);
                }

                var freeBusyEvent = MapFreeBusyShortEvent(eventDataModel, canShowDetails);
                if (freeBusyEvent is null)
                {
                    continue;
                }
                if (canShowDetails)
                {
                    freeBusyEvent.Name = eventDataModel.Name;
                    // Only events whose details may be shown get a name and the owner's email; the
                    // email comes from a separate user lookup for each such event.
                    freeBusyEvent.Organizer.Email = _userService.GetByIds([eventDataModel.OwnerId]).FirstOrDefault()?.Email;
                }

                // The first busy event creates the contact's item with IsBusy set; later events
                // are appended to the same list.
                if (isBusyResponseItems.TryGetValue(contactId, out var isBusyResponseItem))
                {
                    isBusyResponseItem.Items.Add(freeBusyEvent);
                }
                else
                {
                    isBusyResponseItems.Add(contactId, new IsBusyResponseItem
                    {
                        ContactId = contactId,
                        IsBusy = true,
                        Items = [freeBusyEvent]
                    });
                }
            }
        }

        if (eventIds.FastAny())
        {
            // StartDate is cut to midnight so events that begin earlier on the same day are
            // loaded. The exact request range is applied again after the all-day adjustment below.
            var events2Request = new EventDataRequest
            {
                User = request.User,
                EventIds = eventIds,
                StartDate = request.StartDate.Date,
                EndDate = request.EndDate,
            };

            var events2 = GetEvents(events2Request, shouldLoadExceptions: false);
            var events2Map = new Dictionary<long, List<EventDataModel>>(events2.Count);
            foreach (var eventDataModel in events2)
            {
                if (!IsBusyInterval(eventDataModel))
                {
                    continue;
                }

                // All-day events are normalized to end at the following midnight. For example, one
                // starting at 09:00 ends at 00:00 the next day, so it covers the whole day in the
                // intersection check.
                if (eventDataModel.IsAllDay == true)
                {
                    if (eventDataModel.StartDate.HasValue)
                    {
                        eventDataModel.EndDate = eventDataModel.StartDate.Value.Date.AddDays(1);
                    }
                }

                if (!request.StartDate.IsIntersectIntervalDates(request.EndDate, eventDataModel.StartDate, eventDataModel.EndDate))
                {
                    continue;
                }

                // More than one model can carry the same Id, so each id maps to a list and all
                // matching occurrences are kept.
                if (!events2Map.TryGetValue(eventDataModel.Id, out var isBusyEvents))
                {
                    events2Map[eventDataModel.Id] = [eventDataModel];
                }
                else
                {
                    isBusyEvents.Add(eventDataModel);
                }
            }
            foreach (var eventsParticipant in eventsParticipants)
            {
                var hasUser = usersByContactId.TryGetValue(eventsParticipant.EntityId, out _);
                var hasEvents = events2Map.TryGetValue(eventsParticipant.EventId, out var eventDataModel);
                // A participant row is dropped when the contact has no known user and none of its
                // events fell in the range.
                if (!hasUser && !hasEvents)
                {
                    continue;
                }

                mainCalendarAccessByContactId.TryGetValue(eventsParticipant.EntityId, out var schedulerAccess);
                // The row is reported if the scheduler rule applies, if one of its events lies in
                // the contact's accessible main calendar, or, failing both, if the caller has
                // free/busy rights on the event itself.
                if ((schedulerAccess == null ||
                    !(schedulerAccess.CanUseSchedulerFreeBusy || (hasEvents &&
                        eventDataModel!.Any(x => x.CalendarId == schedulerAccess.CalendarId)))) &&
                    !CanUseEventFreeBusy(eventsParticipant.EventId, request.User))
                {
                    continue;
                }

                // A participant without events in range still gets an item, with IsBusy false,
                // when the access check passes.
                var isBusy = hasEvents;
                var isBusyResponseItem = new IsBusyResponseItem()
                {
                    ContactId = eventsParticipant.EntityId,
                    IsBusy = isBusy,
                    Items = []
                };

                if (!isBusyResponseItems.TryGetValue(eventsParticipant.EntityId, out var isBusyResponseItemModel))
                {
                    isBusyResponseItems.Add(eventsParticipant.EntityId, isBusyResponseItem);
                }
                else
                {
                    isBusyResponseItem = isBusyResponseItemModel;
                    // An existing item is only ever switched from free to busy, never back, so a
                    // busy result from the calendar pass is not overwritten.
                    if (!isBusyResponseItem.IsBusy)
                    {
                        isBusyResponseItem.IsBusy = isBusy;
                    }
                }

                if (isBusy)
                {
                    foreach (var edm in eventDataModel!)
                    {
                        // Calendar-level access is applied to an event only under the scheduler
                        // rule or when the event sits in the contact's main calendar. Otherwise
                        // detail visibility falls back to the per-event read check.
                        var schedulerAccessForEvent = schedulerAccess != null &&
                            (schedulerAccess.CanUseSchedulerFreeBusy ||
                             edm.CalendarId == schedulerAccess.CalendarId)
                            ? schedulerAccess
                            : null;
                        var canShowDetails = CanShowFreeBusyDetails(edm, request.User, schedulerAccessForEvent);
                        if (canShowDetails)
                        {
                            FillAuthor(request.User, edm);
                        }

                        var freeBusyEvent = MapFreeBusyShortEvent(edm, canShowDetails);
                        if (freeBusyEvent is null)
                        {
                            continue;
                        }
                        if (canShowDetails)
                        {
                            freeBusyEvent.Name = edm.Name;
                        }

                        isBusyResponseItem.Items.Add(freeBusyEvent);
                    }
                }
            }
        }

        // Both passes can add the same event for one contact, so entries are deduplicated with the
        // comparer.
        foreach (var isBusyResponseItem in isBusyResponseItems.Values)
        {
            isBusyResponseItem.Items = isBusyResponseItem.Items
                .Distinct(new FreeBusyShortEventComaprator())
                .ToList();
        }

        // When neither source produced events, no items can exist and an empty list is returned.
        if (!eventIds.FastAny() && !events.FastAny())
        {
            return new List<IsBusyResponseItem>(0);
        }

        return isBusyResponseItems.Values.ToList();
    }

    /// <summary>
    /// An exception from the rights check is logged and treated as no access, so the participant
    /// row is skipped instead of failing the request.
    /// </summary>
    private bool CanUseEventFreeBusy(long eventId, User? user)
    {
        try
        {
            return HasRights(eventId, user, AccessType.IsFreeBusy);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Can not check event free/busy rights. EventId: {EventId}. CurrentUserId: {CurrentUserId}", eventId, user?.Id);
            return false;
        }
    }

    /// <summary>
    /// A private event shows details only to its owner, and this check runs before any other
    /// access. Otherwise calendar-level access decides if supplied, and per-event read rights
    /// decide if not. Errors count as no details.
    /// </summary>
    private bool CanShowFreeBusyDetails(EventDataModel eventDataModel, User? user, SchedulerFreeBusyAccess? schedulerAccess = null)
    {
        if (eventDataModel.IsPrivate && eventDataModel.OwnerId != user?.Id)
        {
            return false;
        }

        if (schedulerAccess is not null)
        {
            return schedulerAccess.CanShowDetails;
        }

        try
        {
            return HasRights(eventDataModel.Id, user, AccessType.Read);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Can not check event read rights. EventId: {EventId}. CurrentUserId: {CurrentUserId}", eventDataModel.Id, user?.Id);
            return false;
        }
    }

    /// <summary>
    /// True only when both users exist, belong to the same customer and the participant is enabled;
    /// a null user on either side returns false.
    /// </summary>
    private static bool CanUseSchedulerFreeBusy(User? participantUser, User? currentUser)
    {
        return participantUser is not null &&
               currentUser is not null &&
               participantUser.CustomerId == currentUser.CustomerId &&
               participantUser.Status == UserStatus.Enabled;
    }

    /// <summary>
    /// Events without both dates, marked free (IsFree of 1), tentative or declined do not block
    /// time.
    /// </summary>
    private static bool IsBusyInterval(EventDataModel eventDataModel)
    {
        return eventDataModel is not null &&
               eventDataModel.StartDate.HasValue &&
               eventDataModel.EndDate.HasValue &&
               eventDataModel.IsFree != 1 &&
               eventDataModel.Status != EventStatus.Tentative &&
               eventDataModel.Status != EventStatus.Declined;
    }

    /// <summary>
    /// Returns null when either date is missing. Hidden events keep their times but get a derived
    /// negative id, calendar id 0 and an empty organizer.
    /// </summary>
    private static FreeBusyShortEvent? MapFreeBusyShortEvent(EventDataModel eventDataModel, bool canShowDetails)
    {
        if (!eventDataModel.EndDate.HasValue || !eventDataModel.StartDate.HasValue)
        {
            return null;
        }

        var id = canShowDetails
            ? eventDataModel.Id
            : CreateHiddenFreeBusyId(eventDataModel);

        return new FreeBusyShortEvent
        {
            Id = id,
            CalendarId = canShowDetails ? eventDataModel.CalendarId : 0,
            EndDate = eventDataModel.EndDate.Value,
            StartDate = eventDataModel.StartDate.Value,
            Organizer = canShowDetails ? eventDataModel.Organizer : new EventOrganizerModel(),
        };
    }

    /// <summary>
    /// Combines the event id, calendar id and start and end ticks with XOR-then-multiply steps, so
    /// the same hidden occurrence always maps to the same id without revealing the real one.
    /// </summary>
    private static long CreateHiddenFreeBusyId(EventDataModel eventDataModel)
    {
        const long offsetBasis = 1469598103934665603;
        const long prime = 1099511628211;
        var hash = offsetBasis;

        void Add(long value)
        {
            hash ^= value;
            hash *= prime;
        }

        Add(eventDataModel.Id);
        Add(eventDataModel.CalendarId);
        Add(eventDataModel.StartDate.GetValueOrDefault().Ticks);
        Add(eventDataModel.EndDate.GetValueOrDefault().Ticks);

        // Clearing the sign bit and negating makes the result always negative. A zero hash becomes
        // -1, so the id is never 0.
        hash &= long.MaxValue;
        return hash == 0 ? -1 : -hash;
    }

    /// <summary>
    /// Copies only identity, timing, recurrence, calendar and flag fields into a new model, leaving
    /// name, organizer and other details at their defaults.
    /// </summary>
    private static EventDataModel RemovePrivateInformation(EventDataModel eventDataModel)
    {
        return new EventDataModel
        {
            Id = eventDataModel.Id,
            StartDate = eventDataModel.StartDate,
            EndDate = eventDataModel.EndDate,
            Recurring = eventDataModel.Recurring,
            Exceptions = eventDataModel.Exceptions,
            Uid = eventDataModel.Uid,
            CalendarId = eventDataModel.CalendarId,
            IsAllDay = eventDataModel.IsAllDay,
            IsFree = eventDataModel.IsFree,
            IsPrivate = eventDataModel.IsPrivate
        };
    }

    /// <summary>
    /// Loads the event straight from the repository with no rights check. Participants are loaded,
    /// the timezone offset is set from all calendar time zones, and the author is filled using the
    /// event owner as the user.
    /// </summary>
    public EventDataModel? GetSingleEventWithoutRights(long eventId)
    {
        var eventDetail = _eventRepository.GetEvent(eventId);
        if (eventDetail is null)
        {
            return null;
        }

        LoadParticipants(eventDetail);

        var eventOwner = _userService.GetByIds(new List<long>() { eventDetail.OwnerId }).FirstOrDefault();
        var eventDataModel = eventDetail.MapDetails();
        var calendarTimeZones = _calendarService.GetTimeZones().ToDictionary(x => x.Id);
        eventDataModel.SetTimezoneOffset(calendarTimeZones);
        FillAuthor(eventOwner, eventDataModel);
        return eventDataModel;
    }

    /// <summary>
    /// Keeps at most one record per contact for the affected range, deletes the ones it supersedes
    /// and saves within the caller's DbContext. Returns the passed attending, or the stored record
    /// unchanged when nothing differs.
    /// </summary>
    public EventAttending? SaveAttending(
        EventDetail eventDetail, 
        long contactId, 
        EventAttending attending, 
        EventModificationSession session
    )
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(eventDetail);
        ArgumentNullException.ThrowIfNull(attending);

        // Records are stored against the base event id, so all occurrences of a series share one
        // set of attendance rows.
        var eventId = eventDetail.GetBaseEventId();
        // A missing start, or one before the event start, is clamped to the event start.
        if (!attending.StartDate.HasValue || attending.StartDate < eventDetail.StartDate)
        {
            attending.StartDate = eventDetail.StartDate;
        }

        var entities = _attendingRepository.GetByEvents([eventId], contactId, session.DbContext);
        EventAttending? existingAttending = null;
        // For a single event the end is always event start plus one hour, replacing any end the
        // caller set.
        if (eventDetail.Type == EventRecurringType.Once)
        {
            attending.EndDate = eventDetail.StartDate.AddHours(1);
            if (entities.Count > 0)
            {
                // Prefers the record with the same start and falls back to the first one; every
                // other record for this contact is deleted.
                existingAttending = entities.FirstOrDefault(x => x.StartDate.HasValue && x.StartDate.Value == attending.StartDate!.Value) ?? entities[0];
                foreach (var item in entities)
                {
                    if (item.Id != existingAttending.Id)
                    {
                        _attendingRepository.Delete(item.Id, contactId, session.DbContext);
                    }
                }
            }
        }
        else
        {
            // For recurring events a record with exactly the same start is preferred, and an
            // open-start record is used only if there is none.
            EventAttending? nullStartAttending = null;
            EventAttending? attendingStartAttending = null;

            foreach (var item in entities)
            {
                if (!item.StartDate.HasValue)
                {
                    nullStartAttending ??= item;
                }
                else if (item.StartDate.Value == attending.StartDate!.Value)
                {
                    attendingStartAttending ??= item;
                }
            }

            existingAttending = attendingStartAttending ?? nullStartAttending;

            // A bounded answer replaces only records with no start or the same start. An
            // open-ended answer also removes later-starting records that have no end, since it now
            // covers them.
            if (attending.EndDate.HasValue)
            {
                foreach (var item in entities)
                {
                    if (existingAttending != null && item.Id == existingAttending.Id)
                    {
                        continue;
                    }

                    var removeItem = false;
                    if (!item.StartDate.HasValue || item.StartDate.Value == attending.StartDate!.Value)
                    {
                        removeItem = true;
                    }

                    if (removeItem)
                    {
                        _attendingRepository.Delete(item.Id, contactId, session.DbContext);
                    }
                }
            }
            else
            {
                foreach (var item in entities)
                {
                    if (existingAttending != null && item.Id == existingAttending.Id)
                    {
                        continue;
                    }

                    var removeItem = false;
                    if (!item.StartDate.HasValue || item.StartDate.Value == attending.StartDate!.Value)
                    {
                        removeItem = true;
                    }
                    else if (item.StartDate.Value > attending.StartDate!.Value && !item.EndDate.HasValue)
                    {
                        removeItem = true;
                    }

                    if (removeItem)
                    {
                        _attendingRepository.Delete(item.Id, contactId, session.DbContext);
                    }
                }
            }
        }

        if (existingAttending is not null)
        {
            // When the stored record already equals the new answer, the method returns early and
            // nothing is saved or touched.
            if (EventAttending.Equals(existingAttending, attending))
            {
                return existingAttending;
            }

            existingAttending.StartDate = attending.StartDate;
            existingAttending.EndDate = attending.EndDate;
            existingAttending.Type = attending.Type;
            existingAttending.Description = attending.Description;
        }
        else
        {
            existingAttending = attending;
            existingAttending.ContactId = contactId;
            existingAttending.EventId = eventId;
        }

        // Saving stamps the response time, marks the calendar updated and persists the response
        // status, all in the same session.
        eventDetail.ResponseTimestamp = _clock.UtcNow.UtcDateTime;
        _attendingRepository.Save(existingAttending, session.DbContext);
        _calendarRepository.Updated(eventDetail.CalendarId, session.DbContext);
        _eventRepository.UpdateResponseStatus(eventDetail, EventFields.None, session.DbContext);

        // In the update case this is the caller's object, not the stored record, so its ContactId
        // and EventId may remain unset.
        return attending;
    }

    /// <summary>
    /// Records a decline for the session's event owner and sends a reaction notification. Owners
    /// without a contact, or who are the event organizer, are skipped.
    /// </summary>
    private void DeclineParticipation(
        EventDetail eventDetail, 
        EventModificationSession session, 
        EventActionRange actionRange, 
        DateTime? actionStartDate
    )
    {
        if (session.EventOwner.ContactId == null ||
            (eventDetail.OrganizerId != null && session.EventOwner.Contact.Id == eventDetail.OrganizerId)
        )
        {
            return;
        }

        // The action start defaults to the event start and is clamped so it never precedes it.
        var startDate = actionStartDate ?? eventDetail.StartDate;
        if (startDate < eventDetail.StartDate)
        {
            startDate = eventDetail.StartDate;
        }

        var eventAttending = new EventAttending
        {
            ContactId = session.EventOwner.ContactId.Value,
            StartDate = startDate,
            Type = AttendingType.Declined,
        };

        switch (actionRange)
        {
            // Declines one occurrence: start 10:00 with DurationInSeconds 3600 gives an end of
            // 11:00.
            case EventActionRange.ToCursor:
                eventAttending.EndDate = startDate.AddSeconds(eventDetail.DurationInSeconds);
                break;
            // A null end declines every occurrence from the start onward.
            case EventActionRange.FromCursor:
                eventAttending.EndDate = null;
                break;
            // Declines the whole event from its first start. Only single events get an end; for
            // them SaveAttending then sets the end to start plus one hour.
            case EventActionRange.All:
                eventAttending.StartDate = eventDetail.StartDate;
                eventAttending.EndDate = eventDetail.Type == EventRecurringType.Once
                    ? eventDetail.StartDate.AddSeconds(eventDetail.DurationInSeconds)
                    : null;
                break;
        }

        SaveAttending(eventDetail, session.EventOwner.ContactId.Value, eventAttending, session);

        // The notification carries a start only for a single occurrence or a tail starting after
        // the first occurrence. A null start means the whole event was declined.
        DateTime? notificationStartDate = actionRange switch
        {
            EventActionRange.ToCursor => eventAttending.StartDate,
            EventActionRange.FromCursor => eventAttending.StartDate > eventDetail.StartDate
                ? eventAttending.StartDate
                : null,
            _ => null,
        };
        _calendarEventNotificationDispatcher.SendReaction(
            eventDetail,
            session.EventOwner.Contact.Id,
            AttendingType.Declined,
            session,
            notificationStartDate);
    }
}
