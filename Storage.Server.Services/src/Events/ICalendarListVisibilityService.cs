using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Calendars.Entities;

namespace Storage.Server.Services.Events;

/// <summary>
/// Visibility is stored per user; hiding a calendar affects only that user's lists.
/// </summary>
public interface ICalendarListVisibilityService
{
    /// <summary>
    /// Получить календари пользователя, которые можно отображать в левой панели
    /// сервиса календаря.
    /// </summary>
    List<CalendarModel> GetConnectedCalendarsForSidebar(User user);

    /// <summary>
    /// Получить все подключенные календари для настроек видимости календарей.
    /// </summary>
    List<CalendarModel> GetConnectedCalendarsForSettings(User user);

    /// <summary>
    /// Обновить видимость календаря в списках календарей пользователя.
    /// </summary>
    void UpdateCalendarListVisibility(User user, long calendarId, bool isHiddenInList);

    /// <summary>
    /// Пакетно обновить видимость календарей в списках календарей пользователя.
    /// </summary>
    void BulkUpdateCalendarListVisibility(User user, IReadOnlyCollection<CalendarListVisibilityItem> items);
}
