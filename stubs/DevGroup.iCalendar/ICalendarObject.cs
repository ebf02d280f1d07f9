// Stand-in for DevGroup.iCalendar (not served by any registry): a component that can live in a calendar (VEVENT).
namespace DevGroup.iCalendar;

/// <summary>
/// One calendar component; the CalDAV server lists it by UID and derives its ETag from LastModified.
/// </summary>
public interface ICalendarObject
{
    string UID { get; }

    DateTime? LastModified { get; }
}
