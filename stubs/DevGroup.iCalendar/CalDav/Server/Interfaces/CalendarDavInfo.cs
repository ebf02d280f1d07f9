// Stand-in for DevGroup.iCalendar (not served by any registry): the plain calendar collection value.
using DevGroup.iCalendar.Enums;

namespace DevGroup.iCalendar.CalDav.Server.Interfaces;

/// <summary>
/// A calendar collection that is also a VCALENDAR, so a repository can fill Events and write it as one
/// iCalendar text (an export of the whole calendar).
/// </summary>
public class CalendarDavInfo : CalendarDav, ICalendarInfo
{
    public string ID { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public DateTime LastModified { get; set; }

    public string Color { get; set; }

    public bool HasWriteAccess { get; set; }
}
