// Stand-in for DevGroup.iCalendar (not served by any registry): the RRULE property (RFC 5545 3.3.10).
using DevGroup.iCalendar.Enums;

namespace DevGroup.iCalendar.Components;

/// <summary>
/// A recurrence rule. ByDay holds BYDAY entries such as "MO", "2TU" or "-1FR"; a bare number entry
/// ("2") followed by day codes is read as the week number of those days.
/// </summary>
public class Recurrence
{
    public Frequencies? Frequency { get; set; }

    public int? Interval { get; set; }

    public int? Count { get; set; }

    public DateTime? Until { get; set; }

    public int[] ByMonthDay { get; set; }

    public int[] ByMonth { get; set; }

    public string[] ByDay { get; set; }
}
