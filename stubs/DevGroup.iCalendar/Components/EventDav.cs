// Stand-in for DevGroup.iCalendar (not served by any registry): the VEVENT component.
using DevGroup.iCalendar.Enums;

namespace DevGroup.iCalendar.Components;

/// <summary>
/// A VEVENT. Times are UTC unless TimeZoneId names the zone of Start/End. StartDateWithoutTime /
/// EndDateWithoutTime (or IsAllDay) write DATE values instead of DATE-TIME.
/// </summary>
public class EventDav : ICalendarObject
{
    public string UID { get; set; }

    public DateTime? Start { get; set; }

    public DateTime? End { get; set; }

    public bool IsAllDay { get; set; }

    public bool StartDateWithoutTime { get; set; }

    public bool EndDateWithoutTime { get; set; }

    /// <summary>TZID of Start and End; null for UTC.</summary>
    public string TimeZoneId { get; set; }

    public string Summary { get; set; }

    public string Description { get; set; }

    public string Location { get; set; }

    public int Sequence { get; set; }

    public DateTime? RecurrenceId { get; set; }

    public DateTime? Created { get; set; }

    public DateTime? LastModified { get; set; }

    public Statuses? Status { get; set; }

    public ContactDav Organizer { get; set; }

    public List<Attendee> Attendees { get; set; } = new();

    public Recurrence RRule { get; set; }

    public List<DateTime> ExDate { get; set; }

    public List<AttachDav> Attachments { get; set; } = new();

    public List<string> Comments { get; set; }

    public List<AlarmDav> Alarms { get; set; } = new();
}
