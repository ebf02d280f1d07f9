// Stand-in for DevGroup.iCalendar (not served by any registry): the CUTYPE parameter of ATTENDEE (RFC 5545 3.2.3).
namespace DevGroup.iCalendar.Enums;

/// <summary>Calendar user type of an attendee.</summary>
public enum CalendarUseType
{
    INDIVIDUAL = 0,
    GROUP,
    RESOURCE,
    ROOM,
    UNKNOWN,

    Individual = INDIVIDUAL,
    Group = GROUP,
    Resource = RESOURCE,
    Room = ROOM,
    Unknown = UNKNOWN,
}
