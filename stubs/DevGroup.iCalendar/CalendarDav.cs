// Stand-in for DevGroup.iCalendar (not served by any registry): a VCALENDAR object.
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;

namespace DevGroup.iCalendar;

/// <summary>
/// A VCALENDAR: METHOD, VERSION, PRODID and its events. Written and read by
/// <c>DevGroup.iCalendar.Serialization.CalendarSerializer</c> / <c>Serializer</c>.
/// </summary>
public class CalendarDav
{
    public Method Method { get; set; }

    public string Version { get; set; } = "2.0";

    public string ProdID { get; set; } = "-//DevGroup//iCalendar//EN";

    public List<EventDav> Events { get; set; } = new();

    /// <summary>Adds an event to <see cref="Events"/>; null is ignored.</summary>
    public void AddItem(ICalendarObject item)
    {
        switch (item)
        {
            case null:
                return;
            case EventDav eventDav:
                Events.Add(eventDav);
                return;
            default:
                throw new NotSupportedException($"Calendar component {item.GetType().Name} is not supported");
        }
    }
}
