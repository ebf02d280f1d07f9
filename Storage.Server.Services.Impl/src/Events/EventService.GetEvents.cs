/*
 * Builds calendar event lists. GetEvents loads events in one session, attaches each linked event
 * to its original, and expands recurring series into occurrences, applying exceptions. Cancelled
 * occurrences are kept and marked, while other exceptions drop the occurrence; the results are
 * then sorted and paged. The remaining helpers fill organizers, load participant contacts, default
 * missing date bounds, and pick the calendars, time zone and UTC date range for event search. The
 * search period is first worked out in the user's local zone and then converted to UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Impl.Mappings;
using EntityTypes = Storage.Server.Contracts.EntityTypes;
using EventStatus = Storage.Server.Contracts.Events.EventStatus;
using User = Storage.Server.Contracts.Models.User;
using Contact = Storage.Server.Contracts.Entities.Contact;

namespace Storage.Server.Services.Impl.Events;

public sealed partial class EventService : IEventService
{
    /// <summary>
    /// When checkRights is true, events without Full access for request.User are excluded
    /// everywhere, so request.User must then be non-null. Recurring events are expanded only
    /// between the request dates, not the whole series.
    /// </summary>
    public List<EventDataModel> GetEvents(EventDataRequest request, bool checkRights = false)
    {
        ArgumentNullException.ThrowIfNull(request!, nameof(request));
        var eventDataModels = new List<EventDataModel>();
        using var sessionContext = _sessionProvider.Get();
        var events = _eventRepository.GetEvents(request, sessionContext);

        var eventDetails = new List<EventDetail>();
        // These open-ended defaults apply only to the whole-event filter for one-time events;
        // recurring events use a different default window below.
        var startDate = request.StartDate ?? DateTime.MinValue;
        var endDate = request.EndDate ?? DateTime.MaxValue;
        var linkDetails = new List<EventDetail>();

        // Zero means no requesting contact, which makes every model report FreeBusy access.
        var ownerContactId = request.User?.ContactId ?? 0;

        // Keyed by series id and occurrence time. When several events share a key, the one with
        // the latest LastModificationDate wins, and a missing date counts as the minimum, so it
        // loses to any dated entry. This index is only consulted for cancelled occurrences.
        var recurrenceIndex = events
            .Where(x => x.RecurringId.HasValue && x.RecurrenceDt.HasValue)
            .GroupBy(x => (x.RecurringId!.Value, x.RecurrenceDt!.Value))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(d => d.LastModificationDate ?? DateTime.MinValue).First());

        foreach (var eventDetail in events)
        {
            // Skipped events are left out of link resolution, exception lookup and the result.
            if (checkRights && !HasRights(eventDetail, request.User!, AccessType.Full))
                continue;

            // A positive OriginalId marks a link to another event whose recurrence it borrows.
            if (eventDetail.OriginalId > 0)
                linkDetails.Add(eventDetail);

            // Only non-one-time events contribute series ids to the exception lookup.
            if (eventDetail.Type != EventRecurringType.OneTime)
                eventDetails.Add(eventDetail);
        }

        if (linkDetails.Count > 0)
        {
            // One batched query fetches every original, reusing the same session.
            var linkDetailsOriginal = _eventRepository.GetEvents(new EventDataRequest { EventIds = linkDetails.Select(x => x.OriginalId).ToList() }, sessionContext);
            foreach (var link in linkDetails)
            {
                // If the original is not returned, the link keeps its own recurrence data.
                var eventDetail = linkDetailsOriginal.FirstOrDefault(x => x.Id == link.OriginalId);
                if (eventDetail != null)
                {
                    link.OriginalDetail = eventDetail;
                    // Copying the series data lets the expansion loop below treat the link as
                    // recurring, because that loop tests RecurringId and Recurring.
                    link.RecurringId = eventDetail.RecurringId;
                    link.Recurring = eventDetail.Recurring;
                    link.OriginalDetail.Participants = _eventRepository.GetParticipants(link.OriginalDetail.Id, sessionContext);
                }
            }
        }

        // This must run after link resolution, since links in eventDetails only get their
        // RecurringId from their originals above.
        var exceptions = _eventExceptionRepository.GetByRecurringIds(eventDetails.Where(x => x.RecurringId.HasValue).Select(x => x.RecurringId!.Value).ToList());

        foreach (var item in events)
        {
            // Rights are checked again because the first loop only built the lookup lists.
            if (checkRights && !HasRights(item, request.User!, AccessType.Full))
                continue;

            // The access type is computed once per event and shared by all of its occurrences.
            var accessTypeValue = ownerContactId > 0 ? GetParticipantAccessType(item, ownerContactId) : AccessType.FreeBusy;

            if (item.Type != EventRecurringType.OneTime && item.RecurringId.HasValue && item.Recurring != null)
            {
                // Anchors the recurrence rule at this event's own start before iterating.
                item.Recurring.StartDate = item.StartDate;
                var refTimeZone = item.TimeZoneId.HasValue ? _calendarService.GetTimeZonesById(item.TimeZoneId.Value) : null;

                // Without request dates the window spans one day from the event start; for
                // example, a start at 10:00 gives a window ending at 10:00 the next day.
                var horizon = request.StartDate ?? item.StartDate;
                var rangeEnd = request.EndDate ?? item.StartDate.AddDays(1);

                RecurrenceIterator.Iterate(item, refTimeZone, horizon, rangeEnd, (dt) =>
                {
                    // An exception matches only on the same series and the exact occurrence start,
                    // and the exception list is scanned once per occurrence.
                    var exception = exceptions.FirstOrDefault(x => x.FromRecurringId == item.Recurring.Id
                                                                   && x.StartDate.HasValue && x.StartDate.Value == dt);
                    if (exception != null)
                    {
                        if (exception.Status == EventStatus.Canceled)
                        {
                            var recurrenceKey = (item.Recurring.Id, dt);
                            // A stored event for this occurrence, if any, supplies the cancelled
                            // model's fields. The series item still supplies the duration and
                            // attendance.
                            recurrenceIndex.TryGetValue(recurrenceKey, out var overrideDetail);
                            var cancelledSource = overrideDetail ?? item;
                            var cancelled = BuildRecurringModel(cancelledSource, item, dt, accessTypeValue, ownerContactId);
                            cancelled.Status = EventStatus.Canceled;
                            // CancelledAt falls back from the override, to the chosen source, to
                            // the series item.
                            cancelled.CancelledAt = overrideDetail?.CancelledAt ?? cancelledSource.CancelledAt ?? item.CancelledAt;
                            eventDataModels.Add(cancelled);
                        }

                        // An occurrence covered by an exception is never added as a regular occurrence.
                        return;
                    }

                    var model = BuildRecurringModel(item, item, dt, accessTypeValue, ownerContactId);
                    eventDataModels.Add(model);
                });
            }
            else if (item.StartDate >= startDate && item.StartDate.AddSeconds(item.DurationInSeconds) <= endDate)
            {
                // A one-time event must lie wholly inside the range. For example, a one-hour event
                // at 23:30 with an end bound of midnight ends at 00:30 and is left out.
                var model = BuildRecurringModel(item, item, item.StartDate, accessTypeValue, ownerContactId);
                eventDataModels.Add(model);
            }
        }

        // Any other sort mode keeps the order in which the models were generated.
        switch (request.Order)
        {
            case SortMode.Ascending:
                eventDataModels = eventDataModels.OrderBy(x => x.StartDate).ToList();
                break;
            case SortMode.Descending:
                eventDataModels = eventDataModels.OrderByDescending(x => x.StartDate).ToList();
                break;
        }

        // Without Count, every model is returned and Offset is ignored.
        if (!request.Count.HasValue)
            return eventDataModels;

        var count = request.Count ?? eventDataModels.Count;
        // For example, Offset 20 and Count 10 return the 21st through 30th models.
        return eventDataModels.Skip(request.Offset).Take(count).ToList();
    }

    /// <summary>
    /// Copies fields from sourceDetail but takes the duration and attendance from referenceDetail,
    /// so a cancelled override keeps the series timing. The model is then passed through
    /// SanitizeEventModel.
    /// </summary>
    private EventDataModel BuildRecurringModel(EventDetail sourceDetail, EventDetail referenceDetail, DateTime occurrence, AccessType accessTypeValue, long ownerContactId)
    {
        var model = sourceDetail.MapDetails();
        model.StartDate = occurrence;
        model.EndDate = occurrence.AddSeconds(referenceDetail.DurationInSeconds);
        model.ParticipantInfo = new ShortParticipantModel
        {
            AccessType = accessTypeValue,
            AttendingType = GetParticipantAttendingType(referenceDetail, ownerContactId, occurrence)
        };
        return SanitizeEventModel(model);
    }

    /// <summary>
    /// Prefers the organizer contact. Otherwise it uses the owner, reusing the supplied user when
    /// they are the owner to avoid a lookup. If neither is found, the Organizer object stays empty
    /// and only a warning is logged.
    /// </summary>
    private void FillAuthor(User user, EventDataModel eventDataModel)
    {
        eventDataModel.Organizer ??= new EventOrganizerModel();
        if (eventDataModel.OrganizerId.HasValue)
        {
            var contactOrganizer = _contactRepository.Get(eventDataModel.OrganizerId.Value);
            if (contactOrganizer != null)
            {
                eventDataModel.Organizer.ContactId = contactOrganizer.Id;
                eventDataModel.Organizer.Name = contactOrganizer.FullName;
                eventDataModel.Organizer.Email = contactOrganizer.Email;
                return;
            }
        }

        var owner = eventDataModel.OwnerId == user.Id
            ? user
            : _userService.GetByIds(new List<long> { eventDataModel.OwnerId }, false).FirstOrDefault();
        if (owner != null)
        {
            eventDataModel.Organizer.ContactId = owner.ContactId;
            eventDataModel.Organizer.Name = owner.Contact?.GetFullName();
            eventDataModel.Organizer.Email = owner.Email;
        }
        else
        {
            _logger.LogWarning("Not found Organizer {OwnerId} for event {Id}", eventDataModel.OwnerId, eventDataModel.Id);
        }
    }

    /// <summary>
    /// Only contact-type participants are resolved to short contacts. Contacts the repository does
    /// not return are omitted, and ParticipantContacts is left untouched when no contact
    /// participants exist.
    /// </summary>
    private void LoadParticipants(EventDetail eventDetails, ISessionContext sessionContext = null)
    {
        if (eventDetails == null)
        {
            return;
        }

        if (eventDetails.HasParticipant)
        {
            eventDetails.Participants = _eventRepository.GetParticipants(eventDetails.Id, sessionContext);

            var participants =
                eventDetails.Participants.Where(c => c.EntityType == EntityTypes.Contact)
                    .ToList();
            if (participants.Any())
            {
                // Distinct, plus keying by contact id, ensures each contact appears once even if
                // it is listed several times.
                var participantIds = participants.Select(x => x.EntityId).Distinct().ToList();
                var contacts = _contactRepository.Get(participantIds, sessionContext);
                var contactsMap = new Dictionary<long, Contact>(participantIds.Count);
                foreach (var contact in contacts)
                {
                    contactsMap[contact.Id] = contact;
                }
                var hasProfileAccess = _securitySettings.CanAccessProfile;
                eventDetails.ParticipantContacts = contactsMap.Values.Select(s => s.MapShortContact(hasProfileAccess)).ToList();
            }
        }
    }

    /// <summary>
    /// Always throws, so callers can use it as a terminal branch.
    /// </summary>
    private static void Throw(User user)
        => throw new ApiException(ApiStatusCode.NotAcceptable, $@"User {user.Id} does not have access rights to calendars");

    /// <summary>
    /// Mutates the request so both bounds are set, each gap being seven years. With no dates, the
    /// range runs from seven years before today (UTC) up to today. With only EndDate, the start is
    /// seven years earlier; with only StartDate, the end is seven years later.
    /// </summary>
    private static void CheckAssignedDateRange(GetEventRequest request)
    {
        if (request.StartDate is null && request.EndDate is null)
        {
            request.StartDate = DateTime.UtcNow.Date.AddYears(-7);
            request.EndDate = request.StartDate.Value.AddYears(7);
        }
        else if (request.StartDate is null)
        {
            request.StartDate = request.EndDate!.Value.AddYears(-7);
        }

        if (request.EndDate is null)
        {
            request.EndDate = request.StartDate!.Value.AddYears(7);
        }
    }

    /// <summary>
    /// Content filters keep only calendars with at least FreeBusy access. SelectedCalendars with no
    /// ids yields nothing, and selected calendars are not filtered by status. Any other scope keeps
    /// only Active calendars.
    /// </summary>
    private List<CalendarModel> ResolveSearchCalendars(SearchEventsRequest request, bool hasContentFilters)
    {
        var calendars = _calendarService.GetCalendars(request.User!);
        if (!calendars.FastAny())
        {
            return new List<CalendarModel>();
        }

        if (hasContentFilters)
        {
            calendars = calendars
                .Where(x => x.AccessType >= AccessType.FreeBusy)
                .ToList();
        }

        if (!calendars.FastAny())
        {
            return new List<CalendarModel>();
        }

        switch (request.CalendarScope)
        {
            case EventSearchCalendarScope.SelectedCalendars when !request.CalendarIds.FastAny():
                return new List<CalendarModel>();
            case EventSearchCalendarScope.SelectedCalendars:
            {
                var calendarIds = request.CalendarIds!.Distinct().ToHashSet();
                return calendars
                    .Where(x => calendarIds.Contains(x.Id))
                    .ToList();
            }
            default:
                return calendars
                    .Where(x => x.Status == CalendarStatus.Active)
                    .ToList();
        }
    }

    /// <summary>
    /// Preset boundaries are computed in the resolved local zone, converted to UTC, and the end is
    /// exclusive.
    /// </summary>
    private SearchDateRange ResolveSearchDateRange(SearchEventsRequest request)
    {
        var timeZone = ResolveSearchTimeZone(request);
        var nowLocal = ToSearchLocalTime(_clock.UtcNow.UtcDateTime, timeZone);
        var todayLocal = nowLocal.Date;
        var preset = ResolveEffectiveSearchPeriodPreset(request);

        var defaultRange = CreateDefaultSearchDateRange(todayLocal);
        DateTime? startDate = null;
        DateTime? endDateExclusive = null;

        if (preset != null)
        {
            switch (preset.Value)
            {
                case EventSearchPeriodPreset.Today:
                    startDate = todayLocal;
                    endDateExclusive = todayLocal.AddDays(1);
                    break;
                case EventSearchPeriodPreset.Tomorrow:
                    startDate = todayLocal.AddDays(1);
                    endDateExclusive = todayLocal.AddDays(2);
                    break;
                case EventSearchPeriodPreset.CurrentWeek:
                {
                    // For example, on a Wednesday this runs from that week's Monday to the
                    // following Monday.
                    startDate = GetStartOfWeek(todayLocal);
                    endDateExclusive = startDate.Value.AddDays(7);
                    break;
                }
                case EventSearchPeriodPreset.CurrentMonth:
                {
                    startDate = new DateTime(todayLocal.Year, todayLocal.Month, 1);
                    endDateExclusive = startDate.Value.AddMonths(1);
                    break;
                }
                case EventSearchPeriodPreset.CustomRange:
                {
                    var customRange = CreateCustomSearchDateRange(request, defaultRange);
                    startDate = customRange.StartDate;
                    endDateExclusive = customRange.EndDate;
                    break;
                }
            }
        }

        // A preset not handled by the switch falls back to the default range around today.
        startDate ??= defaultRange.StartDate;
        endDateExclusive ??= defaultRange.EndDate;

        return new SearchDateRange
        {
            StartDate = ToSearchUtcTime(startDate.Value, timeZone),
            EndDate = ToSearchUtcTime(endDateExclusive.Value, timeZone)
        };
    }

    /// <summary>
    /// Uses the requested zone if it resolves, otherwise the main calendar's zone if its id is
    /// positive and resolves, otherwise UTC. A session is opened only when the first choice fails.
    /// </summary>
    private CalendarTimeZone ResolveSearchTimeZone(SearchEventsRequest request)
    {
        if (request.TimeZoneId.HasValue)
        {
            var selectedTimeZone = _calendarService.GetTimeZonesById(request.TimeZoneId.Value);
            if (selectedTimeZone != null)
            {
                return selectedTimeZone;
            }
        }

        using var sessionContext = _sessionProvider.Get();
        var mainCalendar = _calendarService.GetMain(request.User!, sessionContext);
        if (mainCalendar?.TimezoneId is > 0)
        {
            var calendarTimeZone = _calendarService.GetTimeZonesById(mainCalendar.TimezoneId.Value);
            if (calendarTimeZone != null)
            {
                return calendarTimeZone;
            }
        }

        return _calendarService.GetUtcTimeZone();
    }

    /// <summary>
    /// An explicit preset wins even when dates are supplied. Dates alone imply CustomRange, and no
    /// input means Today.
    /// </summary>
    private static EventSearchPeriodPreset? ResolveEffectiveSearchPeriodPreset(SearchEventsRequest request)
    {
        if (request.PeriodPreset.HasValue)
        {
            return request.PeriodPreset.Value;
        }

        if (request.DateFrom.HasValue || request.DateTo.HasValue)
        {
            return EventSearchPeriodPreset.CustomRange;
        }

        return EventSearchPeriodPreset.Today;
    }

    /// <summary>
    /// Any non-blank text filter counts, including ExcludeText, and this makes calendar resolution
    /// require FreeBusy access.
    /// </summary>
    private static bool HasContentSearchFilters(SearchEventsRequest request)
    {
        return !string.IsNullOrWhiteSpace(request.Text)
               || !string.IsNullOrWhiteSpace(request.ParticipantQuery)
               || !string.IsNullOrWhiteSpace(request.LocationQuery)
               || !string.IsNullOrWhiteSpace(request.ExcludeText);
    }

    private static string NormalizeSearchText(string value)
    {
        // Blank or whitespace-only input becomes null, so later code can treat it as absent.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    private static DateTime GetStartOfWeek(DateTime date)
    {
        // DayOfWeek numbers Sunday as 0, so Wednesday (3) is two days past Monday, and Sunday
        // needs the special distance of six to reach the previous Monday.
        var dayOfWeek = (int)date.DayOfWeek;
        var distanceToMonday = dayOfWeek == (int)DayOfWeek.Sunday
            ? 6
            : dayOfWeek - (int)DayOfWeek.Monday;
        return date.Date.AddDays(-distanceToMonday);
    }

    /// <summary>
    /// Covers one year before the anchor up to the end of the day one year after it, since the end
    /// bound is exclusive.
    /// </summary>
    private static SearchDateRange CreateDefaultSearchDateRange(DateTime anchorDateLocal)
    {
        return new SearchDateRange
        {
            StartDate = anchorDateLocal.AddYears(-1),
            EndDate = anchorDateLocal.AddYears(1).AddDays(1)
        };
    }
}
