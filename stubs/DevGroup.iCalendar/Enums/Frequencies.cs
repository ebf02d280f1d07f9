// Stand-in for DevGroup.iCalendar (not served by any registry): the FREQ part of an RRULE (RFC 5545 3.3.10).
namespace DevGroup.iCalendar.Enums;

/// <summary>
/// Recurrence frequency; None means no FREQ (the rule is not written).
/// </summary>
public enum Frequencies
{
    None = 0,
    SECONDLY,
    MINUTELY,
    HOURLY,
    DAILY,
    WEEKLY,
    MONTHLY,
    YEARLY,

    Secondly = SECONDLY,
    Minutely = MINUTELY,
    Hourly = HOURLY,
    Daily = DAILY,
    Weekly = WEEKLY,
    Monthly = MONTHLY,
    Yearly = YEARLY,
}
