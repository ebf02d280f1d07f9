// Stand-in for DevGroup.iCalendar (not served by any registry): helpers of the CalDAV server parts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevGroup.iCalendar;

/// <summary>
/// Helpers for CalDAV values.
/// </summary>
public static class DavHelper
{
    /// <summary>
    /// TZID values of the time zones of this machine whose standard offset from UTC is
    /// <paramref name="offsetMinutes"/>, ordered by id; empty when none has that offset.
    /// </summary>
    public static IEnumerable<string> GetTzidByOffset(int offsetMinutes)
    {
        return TimeZoneInfo.GetSystemTimeZones()
            .Where(zone => (int)zone.BaseUtcOffset.TotalMinutes == offsetMinutes)
            .Select(zone => zone.Id)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
    }
}
