/*
 * Works out, for a set of contacts and a date range, whether each contact is busy and which busy
 * intervals can be listed. It also holds a few event helpers. CheckIsBusy collects intervals in
 * two passes. The first reads the main calendars of contacts linked to users the requester may see
 * free/busy for. The second reads events the contacts take part in, skipping occurrences the first
 * pass already listed. CanShowFreeBusyDetails decides per interval whether the real name, id,
 * calendar and organizer are shown or replaced by hidden values. DeclineParticipation records a
 * not-visit attending for the session owner and sends a reaction.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl.Events.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Users;
using Contact = Storage.Server.Contracts.Entities.Contact;

namespace Storage.Server.Services.Impl.Events;

public sealed partial class EventService : IEventService
{
    public List<IsBusyResponseItem> CheckIsBusy(IsBusyRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // One session serves the repository and calendar calls below and is disposed when the
        // method returns.
        using var dbContext = _sessionProvider.Get();
        var excludedIds = GetExcludedBusyEventIds(request.ExcludeEventId, dbContext);

        // Maps user id to contact id. Contacts without a user are dropped. When several requested
        // contacts share a user, only the first contact's id is kept, so only that contact
        // receives calendar-based items.
        var usersByContactIds = _contactRepository.Get(request.ContactIds, dbContext)
            .Where(contact => contact.UserId.HasValue)
            .GroupBy(contact => contact.UserId!.Value)
            .ToDictionary(group => group.Key, group => group.First().Id);
        var users = _userService.GetByIds(usersByContactIds.Keys.ToList());

        var usersById = users
            .GroupBy(user => user.Id)
            .ToDictionary(group => group.Key, group => group.First());
        // Inverse map from contact id to user, limited to users the user service actually
        // returned.
        var userByContactIds = usersByContactIds
            .Where(map => usersById.ContainsKey(map.Key))
            .GroupBy(map => map.Value)
            .ToDictionary(group => group.Key, group => usersById[group.First().Key]);

        // Both maps hold the same access object: the first pass looks it up by calendar id, the
        // participant pass by contact id.
        var calendarAccessByCalendarId = new Dictionary<long, SchedulerFreeBusyAccess>();
        var calendarAccessByContactId = new Dictionary<long, SchedulerFreeBusyAccess>();

        foreach (var participantUser in users)
        {
            if (!usersByContactIds.TryGetValue(participantUser.Id, out var contactId))
            {
                continue;
            }

            // A failure for one participant is logged and that participant is skipped, so one
            // unreadable calendar does not fail the whole request.
            try
            {
                var calendar = _calendarService.GetMain(participantUser, dbContext);
                var accessType = _calendarService.GetAccessType(calendar, request.User);
                var canUseSchedulerFreeBusy = CanUseSchedulerFreeBusy(participantUser, request.User);

                // A calendar is used when it grants FreeBusy rights to the requester, or when
                // CanUseSchedulerFreeBusy holds (same customer, active participant).
                if (!accessType.HasRights(AccessType.FreeBusy) && !canUseSchedulerFreeBusy)
                {
                    continue;
                }

                var access = new SchedulerFreeBusyAccess(calendar.Id, accessType, canUseSchedulerFreeBusy);
                calendarAccessByCalendarId[calendar.Id] = access;
                calendarAccessByContactId[contactId] = access;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "Can not load participant free/busy calendar. UserId: {UserId}. ContactId: {ContactId}. CurrentUserId: {CurrentUserId}",
                    participantUser.Id,
                    contactId,
                    request.User?.Id);
            }
        }

        // GetEvents is only called when at least one calendar passed the access check.
        var eventDataModels = calendarAccessByCalendarId.Count != 0
            ? GetEvents(new EventDataRequest
            {
                StartDate = request.StartDate,
                EndDate = request.EndDate,
                CalendarIds = calendarAccessByCalendarId.Keys.ToList(),
                User = request.User
            })
            : new List<EventDataModel>();
        // Participant rows for every requested contact, minus the event named by ExcludeEventId
        // and its original.
        var participants = _eventRepository.GetParticipants(request.ContactIds)
            .Where(x => !excludedIds.Contains(x.EventId))
            .ToList();

        var eventIds = participants
            .Select(x => x.EventId)
            .Distinct()
            .ToList();

        var freeBusyContacts = new Dictionary<long, IsBusyResponseItem>(participants.Count + eventDataModels.Count);
        // Per contact, the keys (series id, start) of occurrences already listed from calendars,
        // so the participant pass does not list them again.
        var addedBusyEvents = new Dictionary<long, HashSet<(long EventId, DateTime? StartDate)>>();

        foreach (var eventDataModel in eventDataModels)
        {
            // Skips events whose owner is not a requested contact's user, that are not busy, that
            // are excluded, or whose calendar has no recorded access.
            if (!usersByContactIds.TryGetValue(eventDataModel.OwnerId, out var ownerContactId) ||
                !IsBusyInterval(eventDataModel) ||
                IsExcludedBusyEvent(eventDataModel, excludedIds) ||
                !calendarAccessByCalendarId.TryGetValue(eventDataModel.CalendarId, out var schedulerAccess))
            {
                continue;
            }

            var canShowDetails = CanShowFreeBusyDetails(eventDataModel, request.User, schedulerAccess);

            if (canShowDetails)
            {
                FillAuthor(request.User, eventDataModel);
            }

            var freeBusyEvent = MapFreeBusyShortEvent(eventDataModel, canShowDetails);

            if (freeBusyEvent == null)
            {
                continue;
            }

            if (!addedBusyEvents.TryGetValue(ownerContactId, out var addedEvents))
            {
                addedEvents = [];
                addedBusyEvents[ownerContactId] = addedEvents;
            }

            // The key is recorded only after mapping succeeded, because the participant pass
            // relies on it to skip duplicates.
            addedEvents.Add(GetBusyEventKey(eventDataModel));

            if (canShowDetails)
            {
                freeBusyEvent.Name = eventDataModel.Name;
                // Looks up the owner once per shown event to fill the organizer email; the
                // participant pass does not fill it.
                freeBusyEvent.Organizer.Email = _userService.GetByIds([eventDataModel.OwnerId])
                    .FirstOrDefault()?
                    .Email;
            }

            if (freeBusyContacts.TryGetValue(ownerContactId, out var contactBusyItem))
            {
                contactBusyItem.Items.Add(freeBusyEvent);
            }
            else
            {
                // A new entry starts busy because it already holds one interval.
                freeBusyContacts.Add(ownerContactId, new IsBusyResponseItem
                {
                    ContactId = ownerContactId,
                    IsBusy = true,
                    Items = [freeBusyEvent]
                });
            }
        }

        if (eventIds.FastAny())
        {
            // The start is cut to midnight so all-day events beginning earlier that day are
            // fetched; each result is checked against the exact range below.
            var participantEvents = GetEvents(new EventDataRequest
            {
                EventIds = eventIds,
                StartDate = request.StartDate.Date,
                EndDate = request.EndDate,
                User = request.User
            });

            var eventsByContactId = new Dictionary<long, List<EventDataModel>>(participantEvents.Count);

            foreach (var eventDataModel in participantEvents)
            {
                if (!IsBusyInterval(eventDataModel) || IsExcludedBusyEvent(eventDataModel, excludedIds))
                {
                    continue;
                }

                if (eventDataModel.IsAllDay == true && eventDataModel.StartDate.HasValue)
                {
                    // All-day events are stretched to one whole day from the start's midnight. For
                    // example, a start at 10:00 on day D gives an end at 00:00 on day D+1.
                    eventDataModel.EndDate = eventDataModel.StartDate.Value.Date.AddDays(1);
                }

                // Uses the exact requested start, not the midnight-truncated one used for the
                // query.
                if (!request.StartDate.IsIntersectIntervalDates(request.EndDate,
                    eventDataModel.StartDate,
                    eventDataModel.EndDate))
                {
                    continue;
                }

                // Despite its name, this dictionary is keyed by event id, matching the lookup by
                // participant.EventId below. Several occurrences of a recurring event collect
                // under one key.
                if (!eventsByContactId.TryGetValue(eventDataModel.Id, out var eventModels))
                {
                    eventsByContactId[eventDataModel.Id] = [eventDataModel];
                }
                else
                {
                    eventModels.Add(eventDataModel);
                }
            }

            foreach (var participant in participants)
            {
                var hasParticipantUser = userByContactIds.TryGetValue(participant.EntityId, out _);
                var hasParticipantEvents = eventsByContactId.TryGetValue(participant.EventId, out var participantEventModels);

                // The row is kept if the contact has a user or the event has occurrences in range.
                if (!hasParticipantUser && !hasParticipantEvents)
                {
                    continue;
                }

                calendarAccessByContactId.TryGetValue(participant.EntityId, out var schedulerAccess);

                // Allowed when the contact's access is scheduler-wide, when one of the occurrences
                // lies in that contact's main calendar, or when the requester has FreeBusy rights
                // on the event itself.
                if (!(schedulerAccess != null &&
                      (schedulerAccess.CanUseSchedulerFreeBusy ||
                       hasParticipantEvents && participantEventModels!.Any(x => x.CalendarId == schedulerAccess.CalendarId)) ||
                      CanUseEventFreeBusy(participant.EventId, request.User)))
                {
                    continue;
                }

                // The contact counts as busy exactly when the event has at least one busy
                // occurrence in range.
                var isBusy = hasParticipantEvents;
                var userFreeBusy = new IsBusyResponseItem
                {
                    ContactId = participant.EntityId,
                    IsBusy = isBusy,
                    Items = new List<FreeBusyShortEvent>()
                };

                if (!freeBusyContacts.TryGetValue(participant.EntityId, out var contactBusyItem))
                {
                    freeBusyContacts.Add(participant.EntityId, userFreeBusy);
                }
                else
                {
                    // An entry from the first pass is reused, and its IsBusy can only be raised
                    // here, never cleared.
                    userFreeBusy = contactBusyItem;

                    if (!userFreeBusy.IsBusy)
                    {
                        userFreeBusy.IsBusy = isBusy;
                    }
                }

                if (!isBusy)
                {
                    continue;
                }

                addedBusyEvents.TryGetValue(participant.EntityId, out var addedEvents);

                foreach (var eventDataModel in participantEventModels!)
                {
                    // Skips occurrences the calendar pass already listed for this same contact.
                    if (addedEvents?.Contains(GetBusyEventKey(eventDataModel)) == true)
                    {
                        continue;
                    }

                    // The contact's calendar access applies only if it is scheduler-wide or the
                    // occurrence is in that calendar. Otherwise null makes CanShowFreeBusyDetails
                    // fall back to an event rights check.
                    var eventSchedulerAccess = schedulerAccess != null && (schedulerAccess.CanUseSchedulerFreeBusy ||
                         eventDataModel.CalendarId == schedulerAccess.CalendarId)
                        ? schedulerAccess
                        : null;
                    var canShowDetails = CanShowFreeBusyDetails(eventDataModel, request.User, eventSchedulerAccess);
                    if (canShowDetails)
                    {
                        FillAuthor(request.User, eventDataModel);
                    }

                    var freeBusyEvent = MapFreeBusyShortEvent(eventDataModel, canShowDetails);
                    if (freeBusyEvent == null)
                    {
                        continue;
                    }

                    if (canShowDetails)
                    {
                        freeBusyEvent.Name = eventDataModel.Name;
                    }

                    userFreeBusy.Items.Add(freeBusyEvent);
                }
            }
        }

        foreach (var contactFreeBusy in freeBusyContacts.Values)
        {
            // Removes duplicates inside each contact's list with FreeBusyShortEventComaprator.
            contactFreeBusy.Items = contactFreeBusy.Items
                .Distinct(new FreeBusyShortEventComaprator())
                .ToList();
        }

        // When neither pass had any source events, an empty list is returned.
        if (!eventIds.FastAny() && !eventDataModels.FastAny())
        {
            return new List<IsBusyResponseItem>(0);
        }

        return freeBusyContacts.Values.ToList();
    }

    /// <summary>
    /// Returns the excluded event's id and, when positive, its OriginalId. A null, zero or negative
    /// id, or an event that cannot be found, gives an empty set.
    /// </summary>
    private HashSet<long> GetExcludedBusyEventIds(long? eventId, ISessionContext dbContext)
    {
        var excludedIds = new HashSet<long>();

        if (!eventId.HasValue || eventId.Value <= 0)
        {
            return excludedIds;
        }

        var eventDetail = _eventRepository.GetEvent(eventId.Value, dbContext);

        if (eventDetail == null)
        {
            return excludedIds;
        }

        excludedIds.Add(eventDetail.Id);

        if (eventDetail.OriginalId > 0)
        {
            excludedIds.Add(eventDetail.OriginalId);
        }

        return excludedIds;
    }

    /// <summary>
    /// Matches on the event's own id or its positive OriginalId, so occurrences derived from an
    /// excluded original are excluded too.
    /// </summary>
    private static bool IsExcludedBusyEvent(EventDataModel eventDataModel, HashSet<long> excludedIds)
    {
        return excludedIds.Contains(eventDataModel.Id) ||
               eventDataModel.OriginalId > 0 && excludedIds.Contains(eventDataModel.OriginalId);
    }

    /// <summary>
    /// A rights-check exception is logged and treated as no access.
    /// </summary>
    private bool CanUseEventFreeBusy(long eventId, User? user)
    {
        try
        {
            return HasRights(eventId, user, AccessType.FreeBusy);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Can not check event free/busy rights. EventId: {EventId}. CurrentUserId: {CurrentUserId}",
                eventId,
                user?.Id);

            return false;
        }
    }

    /// <summary>
    /// Private events owned by someone else never show details, whatever the access. Otherwise a
    /// supplied scheduler access decides, and without one the event's own rights decide, with
    /// exceptions treated as false.
    /// </summary>
    private bool CanShowFreeBusyDetails(
        EventDataModel eventDataModel,
        User? user,
        SchedulerFreeBusyAccess? schedulerAccess = null)
    {
        if (eventDataModel.IsPrivate &&
            eventDataModel.OwnerId != user?.Id)
        {
            return false;
        }

        if (schedulerAccess != null)
        {
            return schedulerAccess.CanShowDetails;
        }

        try
        {
            return HasRights(eventDataModel.Id, user, AccessType.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Can not check event read rights. EventId: {EventId}. CurrentUserId: {CurrentUserId}",
                eventDataModel.Id,
                user?.Id);

            return false;
        }
    }

    /// <summary>
    /// False if either user is null; otherwise both must share a customer and the participant must
    /// be active.
    /// </summary>
    private static bool CanUseSchedulerFreeBusy(User? participantUser, User? currentUser)
    {
        return participantUser != null &&
               currentUser != null &&
               participantUser.CustomerId == currentUser.CustomerId &&
               participantUser.Status == UserStatus.Active;
    }

    /// <summary>
    /// Occurrences of a series share the series id and are told apart by start. For example, Id 9
    /// with OriginalId 4 starting at 10:00 gives (4, 10:00).
    /// </summary>
    private static (long EventId, DateTime? StartDate) GetBusyEventKey(EventDataModel eventDataModel)
    {
        return (eventDataModel.OriginalId > 0 ? eventDataModel.OriginalId : eventDataModel.Id, eventDataModel.StartDate);
    }

    private static bool IsBusyInterval(EventDataModel eventDataModel)
    {
        // An interval is busy only with both dates set, IsFree not 1, and a status other than
        // declined or canceled.
        return eventDataModel is
        {
            StartDate: not null,
            EndDate: not null,
            IsFree: not 1,
            Status: not EventStatus.Declined and not EventStatus.Canceled
        };
    }

    /// <summary>
    /// Returns null without both dates. Hidden items get calendar 0, an empty organizer and a
    /// derived id; the name is never set here.
    /// </summary>
    private static FreeBusyShortEvent? MapFreeBusyShortEvent(EventDataModel eventDataModel, bool canShowDetails)
    {
        if (eventDataModel.EndDate == null || eventDataModel.StartDate == null)
        {
            return null;
        }

        return new FreeBusyShortEvent
        {
            CalendarId = canShowDetails ? eventDataModel.CalendarId : 0,
            EndDate = eventDataModel.EndDate.Value,
            StartDate = eventDataModel.StartDate.Value,
            Id = canShowDetails ? eventDataModel.Id : CreateHiddenFreeBusyId(eventDataModel),
            Organizer = canShowDetails ? eventDataModel.Organizer : new EventOrganizerModel()
        };
    }

    /// <summary>
    /// Mixes id, calendar id and both ticks by XOR then multiply. Overflow wraps in the default
    /// unchecked context, so equal inputs always give the same id.
    /// </summary>
    private static long CreateHiddenFreeBusyId(EventDataModel eventDataModel)
    {
        const long offset = 1469598103934665603L;
        const long prime = 1099511628211L;
        var hash = offset;

        void Add(long value)
        {
            hash ^= value;
            hash *= prime;
        }

        Add(eventDataModel.Id);
        Add(eventDataModel.CalendarId);
        Add(eventDataModel.StartDate.GetValueOrDefault().Ticks);
        Add(eventDataModel.EndDate.GetValueOrDefault().Ticks);

        // Clearing the sign bit and negating makes the result negative; a zero hash becomes -1, so
        // the result is never zero or positive.
        hash &= long.MaxValue;
        return hash == 0 ? -1 : -hash;
    }

    /// <summary>
    /// Copies only identity, timing, recurrence, uid, calendar and flags; name, owner and organizer
    /// are left out.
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
            IsPrivate = eventDataModel.IsPrivate,
        };
    }

    /// <summary>
    /// Loads without a session or rights check, fills participants, applies SanitizeEventModel and
    /// time-zone offsets, and sets the author from the owner. The owner may be null if not found.
    /// </summary>
    public EventDataModel? GetSingleEventWithoutRights(long eventId)
    {
        var eventDetail = _eventRepository.GetEvent(
            eventId,
            null);

        if (eventDetail == null)
        {
            return null;
        }

        LoadParticipants(eventDetail);

        var user = _userService.GetByIds(
                [
                    eventDetail.OwnerId
                ]
            )
            .FirstOrDefault();

        var result = SanitizeEventModel(eventDetail.MapDetails());

        var timezones = _calendarService.GetTimeZones()
            .ToDictionary(x => x.Id);

        result.SetTimezoneOffset(timezones);
        FillAuthor(user, result);

        return result;
    }

    public EventAttending SaveAttending(
        EventDetail eventDetail,
        long contactId,
        EventAttending attending,
        EventModificationSession session)
    {
        // Discards the out value of the fuller overload.
        return SaveAttending(eventDetail, contactId, attending, session, out _);
    }

    private void DeclineParticipation(
        EventDetail eventDetail,
        EventModificationSession session,
        EventActionRange actionRange,
        DateTime? actionStartDate)
    {
        // Does nothing when the session owner has no contact, the event has no organizer, or the
        // owner is the organizer.
        if (!session.EventOwner.ContactId.HasValue)
        {
            return;
        }

        if (!eventDetail.OrganizerId.HasValue ||
            session.EventOwner.Contact.Id == eventDetail.OrganizerId.Value)
        {
            return;
        }

        // The decline never starts before the event itself.
        var declinedStartDate = actionStartDate ?? eventDetail.StartDate;
        if (declinedStartDate < eventDetail.StartDate)
        {
            declinedStartDate = eventDetail.StartDate;
        }

        var attending = new EventAttending
        {
            ContactId = session.EventOwner.ContactId.Value,
            StartDate = declinedStartDate,
            Type = AttendingType.NotVisit
        };

        // This covers one occurrence's duration. ThisAndFollowing is open-ended. Full starts at
        // the event start and is open-ended for recurring events but lasts one duration for
        // one-time events. Other values leave EndDate unset.
        switch (actionRange)
        {
            case EventActionRange.This:
                attending.EndDate = declinedStartDate.AddSeconds(eventDetail.DurationInSeconds);
                break;
            case EventActionRange.ThisAndFollowing:
                attending.EndDate = null;
                break;
            case EventActionRange.Full:
                attending.StartDate = eventDetail.StartDate;
                attending.EndDate = eventDetail.Type != EventRecurringType.OneTime
                    ? null
                    : eventDetail.StartDate.AddSeconds(eventDetail.DurationInSeconds);
                break;
        }

        SaveAttending(
            eventDetail,
            session.EventOwner.ContactId.Value,
            attending,
            session);
        // The reaction names an occurrence for This, and for ThisAndFollowing only when it starts
        // after the series start. Otherwise null refers to the whole event.
        var reactedStartDate = actionRange switch
        {
            EventActionRange.This => attending.StartDate,
            EventActionRange.ThisAndFollowing when attending.StartDate > eventDetail.StartDate => attending.StartDate,
            _ => null
        };

        _calendarEventNotificationDispatcher.SendReaction(
            eventDetail,
            session.EventOwner.Contact.Id,
            AttendingType.NotVisit,
            session,
            reactedStartDate);
    }
}
