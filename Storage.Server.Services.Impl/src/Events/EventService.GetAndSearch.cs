/*
 * Reads calendar events for a user in two ways. Get keeps only the requested calendars the user
 * owns or may read, loads their events, replaces linked events with their originals, expands
 * recurring series into occurrences within the date window while applying series exceptions, and
 * returns models sorted by start date. Search resolves calendars and a date range through helpers,
 * normalizes its text filters, loads events and, per calendar access, either strips private
 * details or fills in the author. CopyPattern hands the user to the category repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Services.Impl.Events
{
    public sealed partial class EventService : IEventService
    {
        public List<EventDataModel> Get(GetEventRequest request)
        {
            // A direct event id returns a one-element list at once, skipping the calendar access
            // checks and the email folder refresh below.
            if (request.EventId.HasValue)
            {
                return new List<EventDataModel> {GetEventViewModel(request.EventId.Value, request.StartDate, request.User)};
            }

            // A refresh of the user's email folders is registered on every calendar-based read,
            // before any data is loaded.
            _scheduleRefreshEmailFolder.Register(new RefreshEmailFoldersMessage { User = request.User});
            
            using (var sessionContext = _sessionProvider.Get())
            {
                // Calendars and read rights are fetched in one batch for all requested ids, then
                // matched per id in the loop below.
                var calendars = _calendarRepository.Get(request.CalendarIds, sessionContext);
                var accessRigts = _accessRightsService.GetRights(request.CalendarIds, request.User, EntityTypes.Calendar, AccessType.Read);
                var calendarRights = new Dictionary<long, AccessType>();
                var calendarIds = new List<long>();
                // Ids with no calendar are dropped; the owner gets Full; anyone else needs a
                // rights entry with HasAccess and a type of at least Read. calendarRights keeps
                // the level per kept calendar and later caps event access for non-owners.
                foreach (var calendarId in request.CalendarIds)
                {
                    var calendar = calendars.FirstOrDefault(x => x.Id == calendarId);
                    if (calendar == null)
                    {
                        continue;
                    }
                    if (calendar.OwnerId == request.User.Id)
                    {
                        calendarRights[calendar.Id] = AccessType.Full;
                    }
                    else
                    {
                        if (!accessRigts.TryGetValue(calendarId, out var accessRight) || !accessRight.HasAccess || accessRight.Type < AccessType.Read)
                        {
                            continue;
                        }
                        calendarRights[calendar.Id] = accessRight.Type;
                    }
                    calendarIds.Add(calendarId);
                }

                // With no readable calendar, an empty list is returned before the date range check
                // and any event query.
                if (!calendarIds.FastAny())
                {
                    return new List<EventDataModel>();
                }

                CheckAssignedDateRange(request);
                var dataRequest = new EventDataRequest
                {
                    User = request.User,
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                    Query = request.Query,
                    Count = request.Count,
                    Offset = request.Offset,
                    Order = request.Order,
                    CalendarIds = calendarIds
                };
                
                var events = _eventRepository.GetEvents(dataRequest, sessionContext);
                // Occurrence rows carrying both RecurringId and RecurrenceDt are grouped by that
                // pair, keeping the most recently modified; a missing LastModificationDate counts
                // as DateTime.MinValue. Example: two rows for (5, 10:00) modified at 09:00 and
                // 11:00 keep the 11:00 row.
                var recurrenceIndex = events
                    .Where(x => x.RecurringId.HasValue && x.RecurrenceDt.HasValue)
                    .GroupBy(x => (x.RecurringId!.Value, x.RecurrenceDt!.Value))
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(d => d.LastModificationDate ?? DateTime.MinValue).First());

                var returnedEvents = new List<EventDetail>();
                var linkedEvents = new List<EventDetail>();
                var eventIds = new List<long>();
                var linkEventIds = new List<long>();

                // A positive OriginalId marks a link: its original's id goes to eventIds for
                // attendee lookup and to linkEventIds for loading the originals. Other recurring
                // events go to returnedEvents, which only supplies series ids for the exception
                // query.
                foreach (var eventItem in events)
                {
                    // Only linked if > 0
                    if (eventItem.OriginalId > 0)
                    {
                        // This is a linked event not the original.
                        // We want to return the events of the original plus all links.
                        // For this we need to find the Id of the original event.
                        linkedEvents.Add(eventItem);
                        eventIds.Add(eventItem.OriginalId);
                        linkEventIds.Add(eventItem.OriginalId);
                    }
                    else
                    {
                        if (eventItem.Type != EventRecurringType.None)
                        {
                            returnedEvents.Add(eventItem);
                        }
                        eventIds.Add(eventItem.Id);
                    }
                }

                // Originals of all links are loaded in one query with their participants; a link
                // whose original is not found keeps a null OriginalDetail and is later handled as
                // itself.
                if (linkedEvents.Count > 0)
                {
                    var originalEvents = _eventRepository.GetEvents(new EventDataRequest {EventIds = linkEventIds }, sessionContext);
                    var originalParticipants = _eventRepository.GetParticipants(linkEventIds, -1L, sessionContext);
                    foreach (var link in linkedEvents)
                    {
                        var originalEvent = originalEvents.FirstOrDefault(x => x.Id == link.OriginalId);
                        if (originalEvent == null)
                        {
                            continue;
                        }

                        link.OriginalDetail = originalEvent;
                        // Links to the same original share the one originalEvent object, so its
                        // participants are set on that shared instance.
                        link.OriginalDetail.Participants = originalParticipants.Where(x => x.EventId == originalEvent.Id).ToList();
                        if (originalEvent.Type != EventRecurringType.None)
                        {
                            returnedEvents.Add(originalEvent);
                        }
                        // The link takes the original's series so it expands exactly like the
                        // original.
                        link.RecurringId = originalEvent.RecurringId;
                        link.Recurring = originalEvent.Recurring;
                    }
                }

                // Exceptions are loaded only for series found among the recurring events collected
                // above.
                var exceptions = _eventExceptionRepository.GetByRecurringIds(
                    returnedEvents.Where(x => x.RecurringId.HasValue)
                        .Select(x => x.RecurringId!.Value).ToList());

                // Attendees are loaded for plain events and for the originals behind links, since
                // eventIds holds both.
                var attendings = _eventAttendingRepository.GetByEvents(eventIds, null, sessionContext);
                
                var ret = new List<EventDataModel>();
                var users = new List<User>();
                // owner caches the last resolved user and users caches every loaded one, so runs
                // of events by one owner cost one lookup; an owner that cannot be loaded drops the
                // event.
                User owner = null;
                foreach (var masterEvent in events)
                {
                    var eventItem = masterEvent.OriginalDetail ?? masterEvent;
                    eventItem.Attendees = attendings.Where(x => x.EventId == eventItem.Id).ToList();
                    if (masterEvent.OwnerId == request.User.Id)
                    {
                        owner = request.User;
                    }
                    else if (owner == null || owner.Id != masterEvent.OwnerId)
                    {
                        owner = users.FirstOrDefault(x => x.Id == masterEvent.OwnerId);
                        if (owner == null)
                        {
                            owner = _userService.Get(masterEvent.OwnerId, false);
                            if (owner == null)
                            {
                                continue;
                            }
                            users.Add(owner);
                        }
                    }
                    // For events the user does not own, the participant access is capped by the
                    // calendar's right, keeping the smaller enum value of the two.
                    var currentAccessType = GetParticipantAccessType(masterEvent, owner.ContactId!.Value);
                    if (owner.Id != request.User.Id)
                    {
                        var calendarRight = calendarRights[masterEvent.CalendarId];
                        currentAccessType = currentAccessType < calendarRight ? currentAccessType : calendarRight;
                    }
                    // The series start is reset to the event start so iteration begins there.
                    // isGuest holds only when both contact ids are known and differ. Without
                    // request dates the window defaults to one day from the event start, and each
                    // occurrence goes through FillRecurringEventsExceptions.
                    if (eventItem.Type != EventRecurringType.None && eventItem.RecurringId.HasValue && eventItem.Recurring != null)
                    {
                        eventItem.Recurring.StartDate = eventItem.StartDate;
                        var isGuest = request.User.ContactId != null && eventItem.OrganizerId != null && request.User.ContactId.Value != eventItem.OrganizerId.Value;
                        RecurrenceIterator.Iterate(eventItem,
                            eventItem.TimeZoneId.HasValue ? _calendarService.GetTimeZonesById(eventItem.TimeZoneId.Value) : null,
                            request.StartDate ?? eventItem.StartDate, request.EndDate ?? eventItem.StartDate.AddDays(1),
                            dt => FillRecurringEventsExceptions(exceptions, eventItem, dt, isGuest, recurrenceIndex, masterEvent, currentAccessType, owner, ret), true);
                    }
                    else if (eventItem.StartDate >= request.StartDate!.Value
                             && eventItem.StartDate.AddSeconds(eventItem.DurationInSeconds) <= request.EndDate!.Value)
                    {
                        // A single event is kept only if it lies wholly inside the window.
                        // Example: window 09:00 to 17:00, start 16:30 with 3600 seconds ends at
                        // 17:30 and is left out.
                        var eventModel = BuildRecurringModel(masterEvent, eventItem, eventItem.StartDate, currentAccessType, owner.ContactId!.Value);
                        eventModel.IsEventCanceled = eventItem.Status == EventStatus.Canceled;
                        ret.Add(eventModel);
                    }
                }

                // Occurrences from all calendars and series are merged into one list ordered by
                // start.
                return ret.OrderBy(x => x.StartDate!.Value).ToList();
            }
        }

        /// <summary>
        /// Adds the occurrence of a recurring event at <paramref name="dt"/> to <paramref name="list"/>,
        /// taking the exceptions of the series into account.  Returns <c>true</c> when the occurrence
        /// is skipped because an exception replaces or suppresses it.
        /// </summary>
        private bool FillRecurringEventsExceptions(List<EventException> exceptions, EventDetail item, DateTime dt, bool isGuest, Dictionary<(long RecurringId, DateTime RecurrenceDt), EventDetail> recurrenceIndex, EventDetail ev, AccessType accessType, User owner, List<EventDataModel> list)
        {
            // 1. Find a matching exception(recurrence) row for this date.
            var exception = exceptions.FirstOrDefault(x => x.FromRecurringId == item.Recurring!.Id && x.StartDate.HasValue && x.StartDate.Value == dt);
            // Exceptions match only on the same series id and an exact start equal to the
            // occurrence time.
            long ownerId = owner.ContactId!.Value;
            if (exception != null)
            {
                // 2. Recurrence has been excluded/canceled.
                if (exception.Status == EventStatus.Canceled)
                {
                    // Guests still see a cancelled occurrence, built from its own occurrence row
                    // when recurrenceIndex has one, otherwise from the master row, flagged as
                    // cancelled.
                    if (isGuest)
                    {
                        var key = (item.Recurring!.Id, dt);
                        recurrenceIndex.TryGetValue(key, out var occurrenceRow);
                        var sourceRow = occurrenceRow ?? ev;
                        var cancelled = BuildRecurringModel(sourceRow, item, dt, accessType, ownerId);
                        cancelled.IsRecurrenceCanceled = true;
                        cancelled.IsEventCanceled = item.Status == EventStatus.Canceled;
                        cancelled.Status = EventStatus.Canceled;
                        // The cancellation time falls back from the occurrence row to the source
                        // row to the series event.
                        cancelled.CancelledAt = occurrenceRow?.CancelledAt ?? sourceRow.CancelledAt ?? item.CancelledAt;
                        list.Add(cancelled);
                        return false;
                    }
                    // Organizers/owners suppress the occurrence entirely.
                    return true;
                }

                // Exception exists for a new occurrence of the recurring events
                return true;
            }
            
            // 3. Default: emit the recurring instance as a normal event.
            var eventModel = BuildRecurringModel(ev, item, dt, accessType, ownerId);
            // Occurrences without an exception inherit the series' cancelled state.
            eventModel.IsEventCanceled = item.Status == EventStatus.Canceled;
            list.Add(eventModel);
            return false;
        }

        public List<EventDataModel> Search(SearchEventsRequest request)
        {
            // A null request or user is rejected with BadRequest before any calendar lookup.
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Search request can not be null");
            }
            if (request.User == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Current user can not be null");
            }

            // Whether content filters are present is passed into calendar resolution, so it can
            // change which calendars are searched.
            var hasContentFilters = HasContentSearchFilters(request);
            var calendars = ResolveSearchCalendars(request, hasContentFilters);
            // No searchable calendar gives an empty result without querying events.
            if (!calendars.FastAny())
            {
                return new List<EventDataModel>();
            }

            var searchDateRange = ResolveSearchDateRange(request);
            // A negative Offset becomes 0, Count defaults to 100 and Order to 0. Example: Offset
            // -5 with no Count reads from the first match, at most 100 events.
            var dataRequest = new EventDataRequest
            {
                User = request.User,
                CalendarIds = calendars.Select(x => x.Id).ToList(),
                StartDate = searchDateRange.StartDate,
                EndDate = searchDateRange.EndDate,
                TextQuery = NormalizeSearchText(request.Text),
                ParticipantQuery = NormalizeSearchText(request.ParticipantQuery),
                LocationQuery = NormalizeSearchText(request.LocationQuery),
                ExcludeText = NormalizeSearchText(request.ExcludeText),
                Offset = request.Offset < 0 ? 0 : request.Offset,
                Count = request.Count ?? 100,
                Order = request.Order ?? 0
            };

            var result = GetEvents(dataRequest, false);
            var calendarAccessMap = calendars.ToDictionary(x => x.Id, x => x.AccessType);
            // Results are replaced in place by index; items whose calendar is not in the access
            // map are left as they are.
            for (var i = 0; i < result.Count; i++)
            {
                var item = result[i];
                if (!calendarAccessMap.TryGetValue(item.CalendarId, out var calendarAccess))
                {
                    continue;
                }

                // The stripped copy gets back its status, cancellation, organizer, link and
                // recurrence fields, and takes the calendar's access level.
                if (calendarAccess < AccessType.None && !HasRights(item.Id, request.User, AccessType.None))
                {
                    var privateEvent = RemovePrivateInformation(item);
                    privateEvent.AccessType = calendarAccess;
                    privateEvent.Status = item.Status;
                    privateEvent.CancelledAt = item.CancelledAt;
                    privateEvent.OrganizerId = item.OrganizerId;
                    privateEvent.OriginalId = item.OriginalId;
                    privateEvent.RecurrenceDt = item.RecurrenceDt;
                    privateEvent.IsEventCanceled = item.IsEventCanceled;
                    privateEvent.IsRecurrenceCanceled = item.IsRecurrenceCanceled;
                    result[i] = privateEvent;
                }
                else
                {
                    // Events that keep their details get their author filled in for the requesting
                    // user.
                    FillAuthor(request.User, item);
                }
            }

            return result;
        }

        public void CopyPattern(User user)
        {
            // The user is passed straight to the category repository's Copy.
            _categoryRepository.Copy(user);
        }
    }
}
