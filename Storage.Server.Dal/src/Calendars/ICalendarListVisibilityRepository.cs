/*
 * Declares per-user hidden-in-list flags for calendars, read as a long-to-bool map for the given
 * ids and written singly or in bulk.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Calendars.Entities;

namespace Storage.Server.Dal.Calendars;

public interface ICalendarListVisibilityRepository
{
    Dictionary<long, bool> GetVisibilityMap(long userId, IEnumerable<long> calendarIds);
    void UpsertVisibility(long userId, long calendarId, bool isHiddenInList);
    void BulkUpsertVisibility(long userId, IEnumerable<CalendarListVisibilityItem> items);
}
