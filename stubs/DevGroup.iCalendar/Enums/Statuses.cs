// Stand-in for DevGroup.iCalendar (not served by any registry): the STATUS property of VEVENT (RFC 5545 3.8.1.11).
namespace DevGroup.iCalendar.Enums;

/// <summary>
/// Event status. iCalendar has no COUNTER status: a counter proposal is sent as TENTATIVE (the other copy of
/// the same caller sets TENTATIVE there), so Counter names that value.
/// </summary>
public enum Statuses
{
    TENTATIVE = 0,
    CONFIRMED,
    CANCELLED,

    Tentative = TENTATIVE,
    Confirmed = CONFIRMED,
    Cancelled = CANCELLED,
    Counter = TENTATIVE,
}
