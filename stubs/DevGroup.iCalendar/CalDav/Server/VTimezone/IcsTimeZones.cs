// Stand-in for DevGroup.iCalendar (not served by any registry): time-zone handling of iCalendar DATE-TIME values.
using Ical.Net.DataTypes;

namespace DevGroup.iCalendar.CalDav.Server.VTimezone;

/// <summary>
/// Converts between .NET DateTime values and iCalendar DATE / DATE-TIME values. Times without a zone
/// (DateTimeKind.Unspecified) are taken as UTC, which is how the application stores them.
/// </summary>
public static class IcsTimeZones
{
    /// <summary>A DATE-TIME in UTC, or in tzId when one is given (the value is then converted into that zone).</summary>
    public static CalDateTime ToCalDateTime(DateTime value, string? tzId = null)
    {
        var utc = ToUtc(value);
        if (!string.IsNullOrEmpty(tzId) && TryFindZone(tzId, out var zone))
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
            return new CalDateTime(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), tzId, true);
        }

        return new CalDateTime(utc, "UTC", true);
    }

    /// <summary>A DATE value (all-day).</summary>
    public static CalDateTime ToCalDate(DateTime value) => new(DateOnly.FromDateTime(value));

    /// <summary>
    /// The value as a UTC DateTime: zoned and UTC values are converted, floating values and DATE values
    /// are taken as they stand.
    /// </summary>
    public static DateTime ToDateTime(CalDateTime value)
    {
        if (!value.HasTime || value.IsFloating)
        {
            return DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
        }

        return DateTime.SpecifyKind(value.AsUtc, DateTimeKind.Utc);
    }

    public static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    /// <summary>Finds a zone by IANA or Windows id.</summary>
    public static bool TryFindZone(string tzId, out TimeZoneInfo zone)
    {
        try
        {
            zone = TimeZoneInfo.FindSystemTimeZoneById(tzId);
            return true;
        }
        catch (TimeZoneNotFoundException)
        {
        }
        catch (InvalidTimeZoneException)
        {
        }

        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(tzId, out var iana))
        {
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(iana);
                return true;
            }
            catch (TimeZoneNotFoundException)
            {
            }
        }

        zone = TimeZoneInfo.Utc;
        return false;
    }
}
