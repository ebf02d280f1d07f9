/*
 * Merges each user's per-calendar "hidden in list" preference into the calendars returned by the
 * calendar service, and stores changes to that preference. Both read methods go through
 * GetCalendarsWithVisibility, which loads the user's calendars, sets IsHiddenInList on each from
 * the repository map and, for the sidebar, drops the hidden ones. Write methods first reject a
 * null user with BadRequest, then require every calendar id to be a key of GetAvailableCalendars,
 * throwing NotFound otherwise, before upserting and logging.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Calendars.Entities;
using Storage.Server.Services.Events;

namespace Storage.Server.Services.Impl.Events;

public sealed class CalendarListVisibilityService : ICalendarListVisibilityService
{
    private readonly ICalendarService _calendarService;
    private readonly ICalendarListVisibilityRepository _visibilityRepository;
    private readonly ILogger<CalendarListVisibilityService> _logger;

    public CalendarListVisibilityService(
        ICalendarService calendarService,
        ICalendarListVisibilityRepository visibilityRepository,
        ILogger<CalendarListVisibilityService> logger)
    {
        _calendarService = calendarService;
        _visibilityRepository = visibilityRepository;
        _logger = logger;
    }

    /// <summary>
    /// Sidebar view returns only calendars whose IsHiddenInList ends up false.
    /// </summary>
    public List<CalendarModel> GetConnectedCalendarsForSidebar(User user)
    {
        return GetCalendarsWithVisibility(user, onlyVisibleInList: true);
    }

    /// <summary>
    /// Settings view returns every calendar with its flag set, so hidden ones can be shown again.
    /// </summary>
    public List<CalendarModel> GetConnectedCalendarsForSettings(User user)
    {
        return GetCalendarsWithVisibility(user, onlyVisibleInList: false);
    }

    public void UpdateCalendarListVisibility(User user, long calendarId, bool isHiddenInList)
    {
        EnsureUser(user);
        EnsureCalendarAccessible(user, calendarId);

        _visibilityRepository.UpsertVisibility(user.Id, calendarId, isHiddenInList);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Обновлена видимость календаря в списке. UserId={UserId}, CalendarId={CalendarId}, IsHiddenInList={IsHiddenInList}",
                user.Id,
                calendarId,
                isHiddenInList);
        }
    }

    public void BulkUpdateCalendarListVisibility(User user, IReadOnlyCollection<CalendarListVisibilityItem> items)
    {
        EnsureUser(user);

        // A null or empty batch returns before the access check, so nothing is validated, written
        // or logged.
        if (items == null || items.Count == 0)
        {
            return;
        }

        // Every id is checked before any write, so one unavailable id throws NotFound and the
        // whole batch is left unwritten.
        EnsureCalendarsAccessible(user, items.Select(x => x.CalendarId));
        _visibilityRepository.BulkUpsertVisibility(user.Id, items);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Обновлена видимость календарей в списке. UserId={UserId}, Count={Count}",
                user.Id,
                items.Count);
        }

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug(
                "Список календарей для обновления видимости. UserId={UserId}, CalendarIds={CalendarIds}",
                user.Id,
                string.Join(",", items.Select(x => x.CalendarId)));
        }
    }

    private List<CalendarModel> GetCalendarsWithVisibility(User user, bool onlyVisibleInList)
    {
        EnsureUser(user);

        // A null result from the calendar service is treated as no calendars.
        var calendars = _calendarService.GetCalendars(user) ?? [];
        if (!calendars.FastAny())
        {
            return [];
        }

        // Flags are written onto the same model objects the calendar service returned, not onto
        // copies made here.
        ApplyVisibilityFlags(user, calendars);

        if (onlyVisibleInList)
        {
            calendars = calendars.Where(x => x.IsHiddenInList == false).ToList();
        }

        return calendars;
    }

    private void ApplyVisibilityFlags(User user, List<CalendarModel> calendars)
    {
        // Distinct keeps one lookup key per calendar even if the list repeats an id.
        var calendarIds = calendars
            .Select(x => x.Id)
            .Distinct()
            .ToList();

        var visibilityMap = _visibilityRepository.GetVisibilityMap(user.Id, calendarIds);

        foreach (var calendar in calendars)
        {
            if (visibilityMap.TryGetValue(calendar.Id, out var isHiddenInList))
            {
                calendar.IsHiddenInList = isHiddenInList;
                continue;
            }

            // A calendar with no stored entry counts as visible, so flags left from earlier use of
            // the model are overwritten.
            calendar.IsHiddenInList = false;
        }
    }

    private static void EnsureUser(User user)
    {
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "User is not defined");
        }
    }

    private void EnsureCalendarAccessible(User user, long calendarId)
    {
        if (!_calendarService.GetAvailableCalendars(user).ContainsKey(calendarId))
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Calendar not found {calendarId}");
        }
    }

    private void EnsureCalendarsAccessible(User user, IEnumerable<long> calendarIds)
    {
        // Available calendars are fetched once and reused for every id in the batch.
        var availableCalendars = _calendarService.GetAvailableCalendars(user);
        foreach (var calendarId in calendarIds)
        {
            if (!availableCalendars.ContainsKey(calendarId))
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Calendar not found {calendarId}");
            }
        }
    }
}
