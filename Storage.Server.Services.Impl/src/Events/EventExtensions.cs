/*
 * Expands recurring calendar events into concrete occurrences inside a requested date window, and
 * maps request models into event entities and into EventDav objects that carry an iCalendar
 * recurrence rule. GetEvents dispatches on EventDetail.Type to the daily, weekly, monthly or
 * yearly expander. It then removes occurrences that fall in exception intervals and those that
 * neither start in nor overlap the requested window. GetStartEndDate chains MergeOriginalEvent,
 * SetTimezoneOffset and GetEvents to work out the shifted interval for an exception to a series,
 * editing the recurrence of both the original and the exception in place. Nothing is cached
 * between calls; the only shared state is the EventDetail objects that callers pass in and that
 * several methods mutate.
 */
using DevGroup.iCalendar;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Services.Events.Entities;
using System.Globalization;

using Contact = Storage.Server.Contracts.Entities.Contact;
using DaysOfWeek = Storage.Server.Contracts.Entities.DaysOfWeek;
using EntityTypes = Storage.Server.Contracts.EntityTypes;
using ShortContact = Storage.Server.Contracts.Chat.V2.Contacts.ShortContact;

namespace Storage.Server.Services.Impl.Events;

public static class EventExtensions
{
    /// <summary>
    /// True only when the recurrence has both a start and an end date, its start calendar day
    /// equals the exception's start day, and its end day is no later than the exception's end day
    /// or the exception is open-ended. Times of day are ignored through .Date. For example, a
    /// series running from day 1 to day 10, compared with an exception starting on day 1 and ending
    /// on day 31, gives true. data.StartDate must be set, because it is read with the
    /// null-forgiving operator once the earlier conditions pass.
    /// </summary>
    public static bool IsSameInterval(this EventExceptionModel data, EventRecurring recurring)
    {
        ArgumentNullException.ThrowIfNull(recurring);
        ArgumentNullException.ThrowIfNull(data);

        return recurring.EndDate.HasValue
               && (data.EndDate is null || recurring.EndDate.Value.Date <= data.EndDate.Value.Date)
               && recurring.StartDate.HasValue
               && recurring.StartDate.Value.Date == data.StartDate!.Value.Date;
    }

    /// <summary>
    /// Returns the original unchanged when the exception carries no event payload. Otherwise it
    /// builds a new Event from the payload through MapEvent, owned by user.Id unless the payload
    /// already has a positive id, and keeps it tied to the original series.
    /// </summary>
    public static Event MergeOriginalEvent(this EventExceptionModel data,
        User user,
        Event original)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(original);

        var originRecurring = original.Details.Recurring;

        if (data.Event is not null)
        {
            var exceptionEvent = data.Event.MapEvent(user.Id);

            // For recurring payloads the exception must stay linked to the source series. A
            // missing event id falls back to data.EventId, because MapEvent leaves Event.Id unset.
            // A missing recurrence is taken from the original, and an explicit one gets the
            // original recurrence's Id.
            if (data.Event.Type != EventRecurringType.OneTime)
            {
                if (data.EventId > 0 && exceptionEvent.Id == 0)
                {
                    exceptionEvent.Id = data.EventId;
                }

                if (exceptionEvent.Details.Recurring == null)
                {
                    exceptionEvent.Details.Recurring = originRecurring;
                }
                else
                {
                    exceptionEvent.Details.Recurring.Id = originRecurring.Id;
                }
            }

            // A payload without participants inherits the original's participant collection, which
            // is assigned directly rather than rebuilt.
            if (!exceptionEvent.Details.Participants.FastAny())
            {
                exceptionEvent.Details.Participants = original.Details.Participants;
            }

            // The Uid always comes from the original, so the exception and its series share one
            // external calendar identity.
            exceptionEvent.Details.Uid = original.Details.Uid;

            return exceptionEvent;
        }

        return original;
    }

    /// <summary>
    /// Fills StartTimeZoneOffset and EndTimeZoneOffset, in minutes, from the request's timezone
    /// dictionary. The start uses TimeZoneId and the end uses EndTimeZoneId, and each falls back to
    /// CalendarTimeZoneId. An id missing from the dictionary leaves that offset untouched. Example:
    /// with TimeZoneId and EndTimeZoneId null, CalendarTimeZoneId 5 and entry 5 at 180 minutes,
    /// both offsets become 180.
    /// </summary>
    public static void SetTimezoneOffset(this EventDetail original, Dictionary<int, CalendarTimeZone> requestTimezones)
    {
        ArgumentNullException.ThrowIfNull(original);

        ArgumentNullException.ThrowIfNull(requestTimezones);

        var startTimezoneId = original.TimeZoneId ?? original.CalendarTimeZoneId;
        if (startTimezoneId.HasValue && requestTimezones.TryGetValue(startTimezoneId.Value, out var startTimeZone))
        {
            original.StartTimeZoneOffset = startTimeZone.UtcOffsetMinutes;
        }

        var endTimezoneId = original.EndTimeZoneId ?? original.CalendarTimeZoneId;
        if (endTimezoneId.HasValue && requestTimezones.TryGetValue(endTimezoneId.Value, out var endTimeZone))
        {
            original.EndTimeZoneOffset = endTimeZone.UtcOffsetMinutes;
        }
    }

    /// <summary>
    /// Same lookup and fallback as the EventDetail overload, applied to the request-side
    /// EventDataModel.
    /// </summary>
    public static void SetTimezoneOffset(this EventDataModel original, Dictionary<int, CalendarTimeZone> requestTimezones)
    {
        ArgumentNullException.ThrowIfNull(requestTimezones);
        ArgumentNullException.ThrowIfNull(original);

        var startTimezoneId = original.TimeZoneId ?? original.CalendarTimeZoneId;
        if (startTimezoneId.HasValue && requestTimezones.TryGetValue(startTimezoneId.Value, out var startTimeZone))
        {
            original.StartTimeZoneOffset = startTimeZone.UtcOffsetMinutes;
        }

        var endTimezoneId = original.EndTimeZoneId ?? original.CalendarTimeZoneId;
        if (endTimezoneId.HasValue && requestTimezones.TryGetValue(endTimezoneId.Value, out var endTimeZone))
        {
            original.EndTimeZoneOffset = endTimeZone.UtcOffsetMinutes;
        }
    }

    /// <summary>
    /// Computes where an exception's occurrences land when they are moved to data.ToDate. Returns
    /// null when the original series yields no occurrence in the exception's window. Otherwise it
    /// returns the shifted start and end, the shift itself, the matched occurrences and the
    /// exception details to save. Along the way it can shorten the original series, by reducing its
    /// Count or cutting its EndDate, directly on original.Details.
    /// </summary>
    public static ResponseDateInterval? GetStartEndDate(this EventExceptionModel data,
        Event original,
        User user,
        Dictionary<int, CalendarTimeZone> requestTimezones)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(original);

        // originalEvent is the caller's own details object, not a copy, so the Count and EndDate
        // edits further down are visible to the caller.
        var originalEvent = original.Details;
        var exceptionEvent = data.MergeOriginalEvent(user, original).Details;

        // Offsets must be filled before expansion, because the weekly and monthly expanders read
        // StartTimeZoneOffset and EndTimeZoneOffset.
        originalEvent.SetTimezoneOffset(requestTimezones);
        exceptionEvent.SetTimezoneOffset(requestTimezones);

        // A series bounded by an end date or a count is reported as having an end date. This flag
        // is forced to true below when a separate exception series is split off.
        var isRecurring = original.Details.Recurring.EndDate.HasValue ||
                          original.Details.Recurring.Count.HasValue;

        // An open-ended exception is expanded over a window that runs one hundred years past the
        // current UTC time.
        var request = new GetEventRequest
                      {
                          StartDate = data.StartDate,
                          EndDate = data.EndDate ?? DateTime.UtcNow.AddYears(100)
                      };

        // A split into a separate exception series is needed only when the exception's interval
        // differs from the series' own interval.
        var addException = !data.IsSameInterval(originalEvent.Recurring);

        // The Default exception type never splits. It also widens the window back to the series
        // start, so every occurrence from the beginning is matched.
        if (data.Type == EventExceptionType.Default)
        {
            addException = false;

            if (original?.Details?.Recurring?.StartDate != null)
            {
                request.StartDate = original.Details.Recurring.StartDate;
            }
        }

        var toDate = data.ToDate;

        // Sorting by date guarantees that events[0] is the earliest occurrence and the last
        // element is the latest, which the start and end calculation relies on.
        var events = request.GetEvents(originalEvent)
                            .OrderBy(x => x.Date)
                            .ToList();

        var eventsCount = events.Count;

        if (eventsCount > 0)
        {
            var startDate = events[0].Date;
            var endDate = startDate;

            var currentEndDate = toDate;
            // diff is the move from the first matched occurrence to ToDate. ToDate must be set
            // whenever any occurrence is found, because diff.Value is read unconditionally.
            // Example: first occurrence at 10:00 and ToDate at 12:30 on the same day give a diff
            // of 2h30m, so startDate becomes 12:30.
            var diff = currentEndDate - startDate;

            startDate = startDate.AddTicks(diff!.Value.Ticks);

            // With one occurrence, the end is the shifted start plus the event duration. Example:
            // 10:00, shifted by 2h30m, with a duration of 3600 seconds, ends at 13:30.
            if (eventsCount == 1)
            {
                endDate = endDate.AddTicks(diff!.Value.Ticks);
                endDate = endDate.AddSeconds(originalEvent.DurationInSeconds);
            }
            else
            {
                // With several occurrences, the end is the latest occurrence, shifted by the same
                // diff, plus the duration.
                endDate = events.LastOrDefault()!.Date;
                endDate = endDate.AddTicks(diff!.Value.Ticks);
                endDate = endDate.AddSeconds(originalEvent.DurationInSeconds);
            }

            var result = new ResponseDateInterval
                         {
                             EndDate = endDate,
                             StartDate = startDate,
                             Diff = diff,
                             IntervalCount = eventsCount,
                             Events = events,
                             ExceptionDetails = exceptionEvent,
                             HasEndDate = isRecurring,
                             AddException = addException
                         };

            // Matching exactly as many occurrences as the series Count means the exception covers
            // the whole series, so no split is made.
            if (originalEvent.Recurring.Count == result.IntervalCount)
            {
                result.AddException = false;
            }

            // A split works on a clone of the exception. The clone's ParentId points at the
            // exception's parent, or at its own id when it has no parent, so the new series stays
            // tied to its source.
            if (result.AddException)
            {
                var copyExceptionEvent = exceptionEvent.Clone();
                copyExceptionEvent.ParentId = exceptionEvent.ParentId ?? exceptionEvent.Id;
                result.HasEndDate = true;
                result.ExceptionDetails = copyExceptionEvent;
            }

            // When data.Event is null and no clone was made, ExceptionDetails is original.Details
            // itself, so the recurrence edits below land on the original.
            var exceptionRecurring = result.ExceptionDetails.Recurring;

            if (result.ExceptionDetails.Type != EventRecurringType.OneTime)
            {
                // The original keeps only the occurrences that were not moved. Example: a Count of
                // 10 with 4 moved occurrences leaves the original with 6.
                if (result.AddException && originalEvent.Recurring.Count != null && result.IntervalCount > 1)
                {
                    originalEvent.Recurring.Count -= result.IntervalCount;
                }

                // The exception's Count becomes the number of moved occurrences when it already
                // had a count, or when a single occurrence was moved.
                if (exceptionRecurring.Count != null || result.IntervalCount == 1)
                {
                    exceptionRecurring.Count = result.IntervalCount;
                }

                startDate = result.StartDate;
                exceptionRecurring.StartDate = startDate;

                if (result.HasEndDate)
                {
                    // The exception series end is the shifted end plus one more duration. If that
                    // is not after its start, it is reset to the start plus one duration, so the
                    // series is never empty or reversed.
                    exceptionRecurring.EndDate = result.EndDate!.Value.AddSeconds(result.ExceptionDetails.DurationInSeconds);

                    if (exceptionRecurring.EndDate is not null &&
                        exceptionRecurring.StartDate is not null &&
                        exceptionRecurring.EndDate <= exceptionRecurring.StartDate)
                    {
                        exceptionRecurring.EndDate =
                            exceptionRecurring.StartDate.Value.AddSeconds(result.ExceptionDetails.DurationInSeconds);
                    }
                }

                // When the exception reaches past the original series' end day, the original is
                // cut to end on the exception's start day at the recurrence's time of day.
                // Example: a start day D with Hours 9 and Minutes 30 sets the original EndDate to
                // D at 09:30:00. data.StartDate must be set on this path.
                if (originalEvent.Recurring.EndDate != null && data.EndDate != null &&
                    originalEvent.Recurring.EndDate.Value.Date <= data.EndDate.Value.Date)
                {
                    var currentDate = data.StartDate.Value.Date;
                    currentDate = currentDate.AddHours(originalEvent.Recurring.Hours);
                    currentDate = currentDate.AddMinutes(originalEvent.Recurring.Minutes);
                    currentDate = currentDate.AddSeconds(originalEvent.Recurring.Seconds);
                    originalEvent.Recurring.EndDate = currentDate;
                }
            }

            return result;
        }

        return null;
    }

    /// <summary>
    /// Expands one EventDetail into occurrences. OneTime and any unhandled type produce an empty
    /// list. Each exception removes occurrences whose start lies within its bounds, with both
    /// bounds inclusive and a null bound left open.
    /// </summary>
    public static List<Event> GetEvents(this DateIntervalBase request, EventDetail item)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(item);

        var result = new List<Event>(0);

        switch (item.Type)
        {
            case EventRecurringType.EachDay:
                result = request.GetDaily(item);

                break;
            case EventRecurringType.EachWeek:
                result = request.GetEachWeek(item);

                break;
            case EventRecurringType.EachMonth:
                result = request.GetEachMonth(item);

                break;
            case EventRecurringType.EachYear:
                result = request.GetEachYear(item);

                break;
        }

        if (item.Exceptions.FastAny())
        {
            // Each exception pass rebuilds the list. An exception with a null EndDate removes
            // every occurrence from its StartDate onward.
            foreach (var eventException in item.Exceptions)
            {
                result = result
                         .Where(x => !IsInInterval(x.Date, eventException.StartDate, eventException.EndDate))
                         .ToList();
            }
        }

        if (request.StartDate.HasValue)
        {
            var startDate = request.StartDate.Value;

            // An occurrence is kept if it starts at or after the request start, or if its span
            // from start to start plus duration passes the IsIntersectIntervalDates check against
            // the request window. This keeps events that began earlier but are still running.
            result = result.Where(x =>
                           {
                               var currentDateStart = x.Date;
                               var currentDateEnd = currentDateStart.AddSeconds(x.Details.DurationInSeconds);

                               if (currentDateStart >= startDate)
                               {
                                   return true;
                               }

                               if (currentDateStart.IsIntersectIntervalDates(currentDateEnd, startDate,
                                       request.EndDate))
                               {
                                   return true;
                               }

                               return false;
                           })
                          .ToList();
        }

        return result;
    }

    /// <summary>
    /// Inclusive range test where a null bound imposes no limit. Example: with no start and an end
    /// E, every date up to and including E is inside; with neither bound, every date is inside.
    /// </summary>
    public static bool IsInInterval(DateTime date, DateTime? startDate, DateTime? endDate)
    {
        if (startDate != null && date < startDate)
        {
            return false;
        }

        if (endDate != null)
        {
            return date <= endDate;
        }

        return true;
    }

    /// <summary>
    /// Returns nothing when Validate's first result is false; otherwise the work is delegated to
    /// GetEachYearNew.
    /// </summary>
    public static List<Event> GetEachYear(this DateIntervalBase request, EventDetail item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var result = new List<Event>();

        if (!item.Validate().Item1)
        {
            return result;
        }

        return request.GetEachYearNew(item);
    }

    // ReSharper disable once MethodTooLong
    public static List<Event> GetEachYearNew(this DateIntervalBase request, EventDetail item)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(item);

        var result = new List<Event>();

        if (!item.Validate().Item1)
        {
            return result;
        }

        _ = new List<Event>();

        // Missing window bounds become DateTime.MinValue and DateTime.MaxValue, so the comparisons
        // below always have values.
        var sDate = request.StartDate != null ? request.StartDate.Value : DateTime.MinValue;
        var eDate = request.EndDate != null ? request.EndDate.Value : DateTime.MaxValue;

        var recurring = item.Recurring;
        // A null Count means no count limit, and the loop then ends through the date checks. A
        // null or non-positive Interval is treated as 1.
        var count = recurring.Count ?? int.MaxValue;
        var interval = recurring.Interval is > 0 ? recurring.Interval.Value : 1;
        var startDate = recurring.StartDate!.Value;
        // An open-ended series is capped at one hundred years after its start.
        var endDate = recurring.EndDate != null ? recurring.EndDate.Value : startDate.AddYears(100);

        if (!startDate.IsIntersectIntervalDates(endDate, sDate, eDate))
        {
            return result;
        }

        for (var i = 0; i < count; i++)
        {
            // The multiplication is done in long so that large step numbers times the interval
            // cannot overflow int before the year guard runs.
            var increment = (long)i * interval;

            // stop before exceeding the maximum supported DateTime year
            if (increment > DateTime.MaxValue.Year - startDate.Year)
            {
                break;
            }

            // AddYears moves a leap-day start to the last valid day of February in non-leap years.
            var currentDate = startDate.AddYears((int)increment);

            // Occurrences only move forward in time, so the first one past either end stops the
            // loop.
            if (currentDate > eDate || currentDate > endDate)
            {
                break;
            }

            // Steps before the window are skipped but still use up a step, so Count is measured
            // from the series start, not from the window start.
            if (sDate <= currentDate && currentDate <= eDate)
            {
                {
                    var recurringEvent = new Event
                                         {
                                             Details = item,
                                             Date = currentDate,
                                             Id = item.Id
                                         };

                    result.Add(recurringEvent);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Shifts a non-all-day time forward by StartTimeZoneOffset minutes; all-day times are returned
    /// as they are. Example: 09:00 with an offset of 180 becomes 12:00.
    /// </summary>
    private static DateTime SetCurrentDate(EventDetail item, DateTime currentDate)
    {
        if (item.IsAllDay.GetValueOrDefault())
        {
            return currentDate;
        }

        if (item.StartTimeZoneOffset != 0)
        {
            currentDate = currentDate.AddMinutes(item.StartTimeZoneOffset);
        }

        return currentDate;
    }

    /// <summary>
    /// Monthly expansion has two modes. When DayOfWeek is set it finds the DayNumber-th matching
    /// weekday, counting from the end of the month when DayNumber is negative. Otherwise it uses
    /// DayNumber as the day of the month, again counting back from the month's end when negative.
    /// </summary>
    public static List<Event> GetEachMonth(this DateIntervalBase request, EventDetail item)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(item);

        var result = new List<Event>();

        if (!item.Validate().Item1)
        {
            return result;
        }

        var recurring = item.Recurring;
        var startDate = recurring.StartDate!.Value;
        var recurringDayNumber = item.Recurring.DayNumber;
        // The window is clipped to the series: its start is the later of the request and series
        // starts, and its end is the earlier of the request and series ends.
        var sDate = GetStartDate(request, item);
        var endDateTime = GetEndDateTime(request, item);
        var maxCount = int.MaxValue;

        if (recurring.Count != null)
        {
            maxCount = recurring.Count.Value;
        }

        //Count creates
        var count = 0;
        var interval = recurring.Interval is > 0 ? recurring.Interval.Value : 1;

        // Normalize the start date for day recovery
        if (recurringDayNumber is > 0 && recurringDayNumber != startDate.Day)
        {
            // Calculate the number of days in the start date month
            var daysInMonth = DateTime.DaysInMonth(startDate.Year, startDate.Month);

            // Example: DayNumber 31 with a start in a 30-day month moves the start to day 30. The
            // rebuilt value keeps hours, minutes and seconds, drops any fraction of a second and
            // is marked UTC.
            var day = recurringDayNumber.Value;

            // If recurrence day number is greater than the days in month - use max day
            if (day > daysInMonth)
            {
                day = daysInMonth;
            }

            // Assign a new startDate with a restored date of the current month
            startDate = new DateTime(startDate.Year, startDate.Month, day, startDate.Hour,
                startDate.Minute, startDate.Second, DateTimeKind.Utc);
        }

        var currentDate = startDate;

        // Example: DayNumber -1 with Friday selects the last Friday of each month, and DayNumber 2
        // with Monday selects the second Monday.
        if (item.Recurring.DayOfWeek.HasValue)
        {
            var recurringDay = item.Recurring.DayNumber;
            var currentIncreasement = 1;

            if (item.Recurring.DayNumber < 0)
            {
                currentIncreasement = -1;
                recurringDay *= -1;
            }

            var recurringDayOfWeek = item.Recurring.DayOfWeek.Value;
            // level is midnight on the first day of the start month, and it advances by interval
            // months for each scan.
            var level = new DateTime(startDate.Year, startDate.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            // Backward scans begin at a month's last day, so the end is pushed to the first day of
            // the following month to let the final month be scanned in full.
            if (item.Recurring.DayNumber < 0)
            {
                endDateTime = endDateTime.AddMonths(1);
                endDateTime = new DateTime(endDateTime.Year, endDateTime.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            }

            var dayNumber = 0;

            while (level <= endDateTime)
            {
                if (count >= maxCount)
                {
                    break;
                }

                currentDate = level;
                dayNumber = 0;

                // count, currentDate and dayNumber are passed by reference, so the Count limit
                // holds across all months and the caller can reset the per-month counters.
                SearchWeekDays(item, result, endDateTime, sDate, recurringDay, currentIncreasement,
                    recurringDayOfWeek, level, maxCount, ref count, ref currentDate, ref dayNumber);

                level = level.AddMonths(interval);
            }
        }
        else
        {
            // This loop ends strictly before endDateTime, so an occurrence falling exactly on the
            // end is not produced.
            while (currentDate < endDateTime)
            {
                if (count >= maxCount)
                {
                    break;
                }

                var countDaysInMonth = DateTime.DaysInMonth(currentDate.Year, currentDate.Month);

                // a negative day number counts back from the end of the current month
                if (recurringDayNumber is < 0)
                {
                    // Example: in a 30-day month, DayNumber -1 gives day 30 and -2 gives day 29.
                    // DayNumber must be no smaller than minus the month's length, or the DateTime
                    // constructor throws.
                    var mounthMaxDate = countDaysInMonth + recurringDayNumber.Value + 1;
                    currentDate = new DateTime(currentDate.Year, currentDate.Month, mounthMaxDate,
                        currentDate.Hour, currentDate.Minute, currentDate.Second, DateTimeKind.Utc);
                }

                // Months before the window are stepped over without counting toward Count.
                if (currentDate < sDate)
                {
                    currentDate = currentDate.AddMonths(interval);
                    continue;
                }

                if (recurringDayNumber is < 0)
                {
                    count++;
                    var recurringEvent = GetRecurringEvent(item, currentDate);
                    result.Add(recurringEvent);
                }
                else
                {
                    // A positive DayNumber is emitted when the day matches, or when the month is
                    // shorter than DayNumber, in which case currentDate sits on that month's last
                    // day.
                    if (currentDate.Day == recurringDayNumber ||
                        (recurringDayNumber != null && countDaysInMonth <
                            recurringDayNumber))
                    {
                        count++;
                        var recurringEvent = GetRecurringEvent(item, currentDate);
                        result.Add(recurringEvent);
                    }
                }

                // AddMonths clamps to the last day of a shorter month. The correction below moves
                // the date back up to DayNumber when the next month allows it.
                currentDate = currentDate.AddMonths(interval);

                // fix when event is bigger count days in current month
                if (countDaysInMonth < recurringDayNumber)
                {
                    // Example: with DayNumber 31, a 28-day month leaves currentDate on day 28 of
                    // the following 31-day month. sub is 31 - 28 = 3, which moves it to day 31.
                    var sub = recurringDayNumber.Value - countDaysInMonth;
                    countDaysInMonth = DateTime.DaysInMonth(currentDate.Year, currentDate.Month);

                    if (countDaysInMonth < recurringDayNumber.Value)
                    {
                        sub = recurringDayNumber.Value - countDaysInMonth;
                    }

                    currentDate = currentDate.AddDays(sub);
                }
            }
        }

        return result;
    }

    // ReSharper disable once TooManyArguments
    private static void SearchWeekDays(EventDetail item, List<Event> result, DateTime endDate, DateTime startDate,
        int? day, int currentIncreement, DaysOfWeek daysOfWeek, DateTime startMonth, int maxCount,
        // ReSharper disable once SuggestBaseTypeForParameter
        ref int count, ref DateTime currentDate, ref int dayNumber)
    {
        var countDaysInMonth = DateTime.DaysInMonth(startMonth.Year, startMonth.Month);

        if (currentIncreement < 0)
        {
            // For a backward scan the cursor starts on the month's last day. Example: a 31-day
            // month moves the first day forward by 30 days.
            currentDate = currentDate.AddDays(countDaysInMonth - 1);
        }

        // count days in month
        for (var i = 0; i < countDaysInMonth; i++)
        {
            // The scan stops once the cursor has reached the end and is past the window start.
            if (currentDate >= endDate && startDate < currentDate)
            {
                break;
            }

            if (currentDate.DayOfWeek.Is(daysOfWeek))
            {
                dayNumber += 1;

                if (day == dayNumber)
                {
                    // A match that falls before the series start, as shifted by SetCurrentDate,
                    // abandons this month instead of moving on to a later match.
                    if (currentDate.Date < SetCurrentDate(item, item.Recurring.StartDate!.Value).Date)
                    {
                        dayNumber = 0;

                        break;
                    }

                    //event created
                    if (count >= maxCount)
                    {
                        break;
                    }

                    count++;
                    var recurringEvent = GetRecurringEvent(item, currentDate);
                    result.Add(recurringEvent);
                    dayNumber = 0;

                    break;
                }
            }

            currentDate = currentDate.AddDays(currentIncreement);
        }
    }

    /// <summary>
    /// Builds the occurrence from the day's date plus the recurrence's Hours, Minutes and Seconds.
    /// For non-all-day events it then subtracts StartTimeZoneOffset, and adds 60 minutes when
    /// HasSummerOffset is set and IsSummerTime holds. Example: Hours 9 with an offset of 180 gives
    /// 06:00.
    /// </summary>
    private static Event GetRecurringEvent(EventDetail item, DateTime currentDate)
    {
        var startTime = currentDate.Date.AddHours(item.Recurring.Hours);
        startTime = startTime.AddMinutes(item.Recurring.Minutes);
        startTime = startTime.AddSeconds(item.Recurring.Seconds);

        if (item.StartTimeZoneOffset != 0)
        {
            if (!item.IsAllDay.GetValueOrDefault())
            {
                startTime = startTime.AddMinutes(-item.StartTimeZoneOffset);
            }
        }

        if (item.HasSummerOffset && startTime.IsSummerTime())
        {
            startTime = startTime.AddMinutes(60);
        }

        var result = new Event()
                     {
                         Details = item,
                         Id = item.Id,
                         Date = startTime
                     };

        return result;
    }

    /// <summary>
    /// Aligns to the Monday of the series start week, then walks seven-day blocks, jumping by
    /// interval weeks. Each day in a block that matches the DayOfWeek flags becomes an occurrence
    /// carrying the series start's time of day. DayOfWeek must be set.
    /// </summary>
    public static List<Event> GetEachWeek(this DateIntervalBase request, EventDetail item)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(item.Recurring);

        var result = new List<Event>();

        if (!item.Validate().Item1)
        {
            return result;
        }

        var recurring = item.Recurring;
        var sDate = GetStartDate(request, item);
        var eDate = GetEndDateTime(request, item);
        var currentDate = recurring.StartDate!.Value;
        var maxCount = int.MaxValue;

        if (recurring.Count.HasValue)
        {
            maxCount = recurring.Count.Value;
        }

        //Count creates
        var count = 0;
        var interval = recurring.Interval is > 0 ? recurring.Interval.Value : 1;

        //Set start weekDay
        var recurringDayOfWeek = recurring.DayOfWeek!.Value;

        // Aligning to Monday makes each block cover Monday through Sunday. Example: a Thursday
        // start steps back 3 days.
        currentDate = SetStartWeekDay(currentDate);
        sDate = SetStartWeekDay(sDate);

        // The cursor is shifted by the start offset and the end by the end offset, each through
        // its own timezone helper.
        currentDate = SetCurrentDate(item, currentDate);
        eDate = SetEndDate(item, eDate);

        while (currentDate < eDate)
        {
            for (var i = 0; i < 7; i++)
            {
                var day = currentDate.AddDays(i);

                // Days of the first block that fall before the series start are skipped.
                if (day < SetCurrentDate(item, recurring.StartDate!.Value))
                {
                    continue;
                }

                if (day.DayOfWeek.Is(recurringDayOfWeek))
                {
                    // Reaching Count ends the whole expansion at once, rather than just the
                    // current block.
                    if (count >= maxCount)
                    {
                        return result;
                    }

                    var recurringEvent = new Event
                                         {
                                             Details = item,
                                             Id = item.Id,
                                             Date = day
                                         };

                    result.Add(recurringEvent);
                    count++;
                }

                // The end check runs after the match test, so the block scan stops after the first
                // day that reaches eDate.
                if (day >= eDate)
                {
                    break;
                }
            }

            // Example: an interval of 2 jumps 14 days, so every other week is scanned.
            currentDate = currentDate.AddDays(interval * 7);
        }

        return result;
    }

    /// <summary>
    /// Mirrors SetCurrentDate for end times: adds EndTimeZoneOffset minutes unless the event is
    /// all-day.
    /// </summary>
    private static DateTime SetEndDate(EventDetail item, DateTime currentDate)
    {
        if (item.IsAllDay.GetValueOrDefault())
        {
            return currentDate;
        }

        if (item.EndTimeZoneOffset != 0)
        {
            currentDate = currentDate.AddMinutes(item.EndTimeZoneOffset);
        }

        return currentDate;
    }

    /// <summary>
    /// Returns the earlier of the request end and the series end, using the series end when the
    /// request has none. If both are null, reading Value throws InvalidOperationException.
    /// </summary>
    private static DateTime GetEndDateTime(DateIntervalBase request, EventDetail detail)
    {
        var recurring = detail.Recurring;
        var eDate = request.EndDate ?? recurring.EndDate;

        if (recurring.EndDate != null && eDate > recurring.EndDate)
        {
            eDate = recurring.EndDate.Value;
        }

        return eDate!.Value;
    }

    /// <summary>
    /// Returns the later of the request start and the series start. The series StartDate must be
    /// set, because it is read with Value.
    /// </summary>
    private static DateTime GetStartDate(DateIntervalBase request, EventDetail detail, bool hasExceptions = false)
    {
        var recurring = detail.Recurring;
        var startDate = request.StartDate ?? recurring.StartDate;

        if (startDate < recurring.StartDate!.Value)
        {
            startDate = recurring.StartDate.Value;
        }

        return startDate!.Value;
    }

    /// <summary>
    /// Maps any weekday back to the Monday of its week. Example: Sunday steps back 6 days, and
    /// Monday is returned unchanged.
    /// </summary>
    private static DateTime SetStartWeekDay(DateTime currentDate)
    {
        return currentDate.DayOfWeek switch
        {
            DayOfWeek.Tuesday => currentDate.AddDays(-1),
            DayOfWeek.Wednesday => currentDate.AddDays(-2),
            DayOfWeek.Thursday => currentDate.AddDays(-3),
            DayOfWeek.Friday => currentDate.AddDays(-4),
            DayOfWeek.Saturday => currentDate.AddDays(-5),
            DayOfWeek.Sunday => currentDate.AddDays(-6),
            _ => currentDate
        };
    }

    /// <summary>
    /// Returns nothing when Validate's first result is false; otherwise expansion is delegated to
    /// GetDailyNew, which fills the supplied list.
    /// </summary>
    public static List<Event> GetDaily(this DateIntervalBase request, EventDetail item)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(request);

        var result = new List<Event>();

        if (!item.Validate().Item1)
        {
            return result;
        }

        return GetDailyNew(request, item, result);
    }

    /// <summary>
    /// Same stepping scheme as the yearly expander, but in days: occurrence i falls at the start
    /// plus i times interval days. Example: an interval of 3 produces days 0, 3, 6 and so on. Steps
    /// before the window still count toward Count, and an open-ended series is capped at one
    /// hundred years.
    /// </summary>
    private static List<Event> GetDailyNew(DateIntervalBase request, EventDetail item, List<Event> result)
    {
        var sDate = request.StartDate ?? DateTime.MinValue;
        var eDate = request.EndDate ?? DateTime.MaxValue;
        var recurring = item.Recurring;
        var count = recurring.Count ?? int.MaxValue;
        var interval = recurring.Interval is > 0 ? recurring.Interval.Value : 1;

        if (recurring.StartDate == null)
        {
            return result;
        }

        var startDate = recurring.StartDate!.Value;
        var endDate = recurring.EndDate ?? startDate.AddYears(100);

        if (!startDate.IsIntersectIntervalDates(endDate, sDate, eDate))
        {
            return result;
        }

        for (var i = 0; i < count; i++)
        {
            var currentDate = startDate.AddDays(i * interval);

            if (currentDate > eDate || currentDate > endDate)
            {
                break;
            }

            if (sDate <= currentDate && currentDate <= eDate)
            {
                var recurringEvent = new Event
                                     {
                                         Details = item,
                                         Date = currentDate,
                                         Id = item.Id
                                     };

                result.Add(recurringEvent);
            }
        }

        return result;
    }

    /// <summary>
    /// Converts a request into an EventDetail and rejects a missing StartDate with a BadRequest
    /// ApiException. DurationInSeconds is end minus start, truncated to whole seconds, or 60 when
    /// there is no end. Example: 10:00 to 11:30 gives 5400.
    /// </summary>
    public static EventDetail ToEventDetail(this EventDataModel request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.StartDate == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "StartDate can not be null");
        }

        var result = new EventDetail
                     {
                         IsAllDay = request.IsAllDay,
                         IsPrivate = request.IsPrivate,
                         Address = request.Address,
                         Place = request.Place,
                         CalendarId = request.CalendarId,
                         Description = request.Description,
                         StartDate = request.StartDate.Value,
                         DurationInSeconds = request.EndDate == null
                             ? 60L
                             : (long)(request.EndDate.Value - request.StartDate.Value).TotalSeconds,
                         Name = request.Name,
                         Type = request.Type,
                         Id = request.Id,
                         IsFree = request.IsFree,
                         TimeZoneId = request.TimeZoneId,
                         EndTimeZoneId = request.EndTimeZoneId,
                         AccessType = request.AccessType
                     };

        if (request.CategoryId is > 0)
        {
            result.Category = new EventCategory
                              {
                                  Id = request.CategoryId.Value
                              };
        }

        // The recurrence is copied field by field into a new EventRecurring, so later edits do not
        // reach the request object.
        if (request.Recurring != null)
        {
            result.Recurring = new EventRecurring
                               {
                                   DayNumber = request.Recurring.DayNumber,
                                   DayOfWeek = request.Recurring.DayOfWeek,
                                   WeekNumber = request.Recurring.WeekNumber,
                                   Id = request.Recurring.Id,
                                   EndDate = request.Recurring.EndDate,
                                   Hours = request.Recurring.Hours,
                                   Interval = request.Recurring.Interval,
                                   Minutes = request.Recurring.Minutes,
                                   MonthNumber = request.Recurring.MonthNumber,
                                   Seconds = request.Recurring.Seconds,
                                   StartDate = request.Recurring.StartDate,
                                   Count = request.Recurring.Count
                               };
        }

        if (request.Participants != null)
        {
            result.Participants = new List<EventParticipant>();

            // A participant with a ContactId becomes a Contact entity even when it also has a
            // RoleId. A participant with neither id is dropped.
            foreach (var participant in request.Participants)
            {
                if (participant.ContactId.HasValue)
                {
                    result.Participants.Add(new EventParticipant
                                            {
                                                EntityId = participant.ContactId.Value,
                                                EntityType = EntityTypes.Contact,
                                                AccessType = participant.AccessType
                                            });
                }
                else if (participant.RoleId.HasValue)
                {
                    result.Participants.Add(new EventParticipant
                                            {
                                                EntityId = participant.RoleId.Value,
                                                EntityType = EntityTypes.Role,
                                                AccessType = participant.AccessType
                                            });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a full Event from a request, including OwnerId, participant contacts by e-mail and
    /// Status. MergeOriginalEvent relies on this mapping.
    /// </summary>
    [Obsolete]
    public static Event MapEvent(this EventDataModel request, long userId)
    {
        if (request.StartDate == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "StartDate can not be null");
        }

        var result = new EventDetail
                     {
                         IsAllDay = request.IsAllDay,
                         IsPrivate = request.IsPrivate,
                         Address = request.Address,
                         Place = request.Place,
                         CalendarId = request.CalendarId,
                         Description = request.Description,
                         OwnerId = userId,
                         DurationInSeconds = request.EndDate == null
                             ? 60L
                             : (long)(request.EndDate.Value - request.StartDate.Value).TotalSeconds,
                         Name = request.Name,
                         Type = request.Type,
                         Id = request.Id,
                         IsFree = request.IsFree,
                         TimeZoneId = request.TimeZoneId,
                         EndTimeZoneId = request.EndTimeZoneId,
                         StartDate = request.StartDate.Value,
                         AccessType = request.AccessType
                     };

        // A new event (Id of 0 or less) is owned by userId, while an existing one keeps the
        // OwnerId carried by the request.
        if (result.Id > 0)
        {
            result.OwnerId = request.OwnerId;
        }

        if (request.CategoryId is > 0)
        {
            result.Category = new EventCategory
                              {
                                  Id = request.CategoryId.Value
                              };
        }

        if (request.Recurring != null)
        {
            result.Recurring = new EventRecurring
                               {
                                   DayNumber = request.Recurring.DayNumber,
                                   DayOfWeek = request.Recurring.DayOfWeek,
                                   WeekNumber = request.Recurring.WeekNumber,
                                   Id = request.Recurring.Id,
                                   EndDate = request.Recurring.EndDate,
                                   Hours = request.Recurring.Hours,
                                   Interval = request.Recurring.Interval,
                                   Minutes = request.Recurring.Minutes,
                                   MonthNumber = request.Recurring.MonthNumber,
                                   Seconds = request.Recurring.Seconds,
                                   StartDate = request.Recurring.StartDate,
                                   Count = request.Recurring.Count
                               };
        }

        // Both collections are always created, even when the request has no participants, so
        // callers can test them without null checks.
        result.Participants = new List<EventParticipant>();
        result.ParticipantContacts = new List<ShortContact>();

        if (request.Participants != null)
        {
            foreach (var participant in request.Participants)
            {
                if (participant.ContactId.HasValue)
                {
                    result.Participants.Add(new EventParticipant
                                            {
                                                EntityId = participant.ContactId.Value,
                                                EntityType = EntityTypes.Contact,
                                                AccessType = participant.AccessType
                                            });
                }
                else if (participant.RoleId.HasValue)
                {
                    result.Participants.Add(new EventParticipant
                                            {
                                                EntityId = participant.RoleId.Value,
                                                EntityType = EntityTypes.Role,
                                                AccessType = participant.AccessType
                                            });
                }

                // Independently of the contact or role mapping, every participant with an e-mail
                // is also recorded as a ShortContact, whose Name falls back to the e-mail.
                if (!string.IsNullOrEmpty(participant.Email))
                {
                    result.ParticipantContacts.Add(new ShortContact
                                                   {
                                                       Email = participant.Email,
                                                       Name = participant.Name ?? participant.Email,
                                                       Surname = participant.Surname,
                                                       FirstName = participant.FirstName,
                                                       MiddleName = participant.MiddleName
                                                   });
                }
            }
        }

        // The wrapping Event's Id is left unset; only the details carry the request Id.
        return new Event
               {
                   Details = result,
                   Status = request.Status,
                   Date = request.StartDate.Value
               };
    }

    /// <summary>
    /// Builds an EventDav for one occurrence starting at startDate and ending after the event's
    /// duration. It resolves contact participants into attendees through func and, for recurring
    /// events, attaches an RRULE derived from the recurrence.
    /// </summary>
    public static EventDav MapEventDav(this EventDetail eventDetail,
        DateTime startDate,
        Func<List<long>, List<Contact>> func,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(eventDetail);

        var isAllDay = eventDetail.IsAllDay.GetValueOrDefault();

        var evDav = new EventDav
                    {
                        Description = eventDetail.Description,
                        End = startDate.AddSeconds(eventDetail.DurationInSeconds),
                        Start = startDate,
                        Location = eventDetail.Address,
                        Created = eventDetail.Timestamp,
                        LastModified = eventDetail.LastModificationDate,
                        IsAllDay = isAllDay,
                        Summary = eventDetail.Name,
                        UID = eventDetail.Uid // indicator for external service (ex: will be used for google calendar)
                    };

        // func is required only when participants exist. Only Contact-type participants are looked
        // up, and duplicate ids are removed first.
        if (eventDetail.Participants.FastAny())
        {
            ArgumentNullException.ThrowIfNull(func);

            var participantIds = eventDetail.Participants
                                            .Where(x => x.EntityType == EntityTypes.Contact)
                                            .Select(x => x.EntityId)
                                            .Distinct()
                                            .ToList();

            var contacts = func(participantIds);

            foreach (var contact in contacts)
            {
                if (!string.IsNullOrEmpty(contact.Email))
                {
                    // A MailAddress that cannot be built is logged and skipped, so one malformed
                    // e-mail does not stop the other attendees from being added.
                    try
                    {
                        evDav.Attendees.Add(new Attendee(new System.Net.Mail.MailAddress(contact.Email,
                            contact.GetFullName())));
                    }
                    catch (Exception e)
                    {
                        logger.LogError("Can not parse {ContactEmail};{EMessage}", contact.Email,
                            e.Message, e);
                    }
                }
            }
        }

        if (eventDetail.Type != EventRecurringType.OneTime)
        {
            var recurring = eventDetail.Recurring;

            // For recurring events Start becomes the series start, while End stays based on the
            // occurrence passed in.
            evDav.Start = recurring.StartDate;

            var recurrence = new Recurrence
                             {
                                 Count = recurring.Count,
                                 Until = recurring.EndDate!
                             };

            // Interval is set only when positive, otherwise the rule's own default applies.
            if (recurring.Interval is > 0)
            {
                recurrence.Interval = recurring.Interval;
            }

            if (recurring.DayNumber != null)
            {
                recurrence.ByMonthDay = [recurring.DayNumber.Value];
            }

            if (recurring.MonthNumber != null)
            {
                recurrence.ByMonth = [recurring.MonthNumber.Value];
            }

            var days = new List<string>();

            // WeekNumber becomes a BYDAY ordinal prefix applied to every selected day. Example:
            // WeekNumber 2 with Monday gives "2MO", and -1 with Friday gives "-1FR".
            var tmpWeekNumber = "";
            if (recurring.WeekNumber != null)
            {
                tmpWeekNumber = recurring.WeekNumber.Value.ToString(CultureInfo.InvariantCulture);
            }

            // Days are emitted in a fixed Monday-to-Sunday order, whatever order the flags were
            // combined in.
            if (recurring.DayOfWeek.HasValue)
            {
                var days1 = recurring.DayOfWeek.Value;

                if (days1.HasFlag(DaysOfWeek.Monday))
                {
                    days.Add($"{tmpWeekNumber}MO");
                }

                if (days1.HasFlag(DaysOfWeek.Tuesday))
                {
                    days.Add($"{tmpWeekNumber}TU");
                }

                if (days1.HasFlag(DaysOfWeek.Wednesday))
                {
                    days.Add($"{tmpWeekNumber}WE");
                }

                if (days1.HasFlag(DaysOfWeek.Thursday))
                {
                    days.Add($"{tmpWeekNumber}TH");
                }

                if (days1.HasFlag(DaysOfWeek.Friday))
                {
                    days.Add($"{tmpWeekNumber}FR");
                }

                if (days1.HasFlag(DaysOfWeek.Saturday))
                {
                    days.Add($"{tmpWeekNumber}SA");
                }

                if (days1.HasFlag(DaysOfWeek.Sunday))
                {
                    days.Add($"{tmpWeekNumber}SU");
                }
            }

            // OneTime never reaches this switch. Any other unhandled type leaves Frequency at its
            // default.
            switch (eventDetail.Type)
            {
                case EventRecurringType.EachDay:
                    recurrence.Frequency = Frequencies.Daily;

                    break;
                case EventRecurringType.EachYear:
                    recurrence.Frequency = Frequencies.Yearly;

                    break;
                case EventRecurringType.EachMonth:
                    recurrence.Frequency = Frequencies.Monthly;

                    break;
                case EventRecurringType.EachWeek:
                    recurrence.Frequency = Frequencies.Weekly;

                    break;
            }

            // ByDay is set only when at least one weekday flag was present.
            if (days.FastAny())
            {
                recurrence.ByDay = days.ToArray();
            }

            evDav.RRule = recurrence;
        }

        return evDav;
    }
}
