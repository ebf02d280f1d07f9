/*
 * String keys for the notification parameters of events created from an email. Keeping them as
 * constants lets the writer and the reader use the same names.
 */
namespace Storage.Server.Services.Events;

/// <summary>
/// Ключи параметров EventInvitationNotify/EventUpdateNotify для событий, созданных из письма.
/// </summary>
public static class EmailEventNotifyParameters
{
    public const string Summary = "summary";
    public const string Uid = "uid";
    /// <summary>
    /// These keys hold the start and end values; IsAllDay marks events that fill whole days.
    /// </summary>
    public const string DtStart = "dtStart";
    public const string DtEnd = "dtEnd";
    public const string OrganizerId = "organizerId";
    public const string AttendeeId = "attendeeId";
    public const string IsAllDay = "isAllDay";
    /// <summary>
    /// RecurrenceId and Sequence hold the iCalendar occurrence identifier and revision number.
    /// </summary>
    public const string RecurrenceId = "recurrenceId";
    public const string Sequence = "sequence";
    public const string Description = "description";
    public const string Address = "address";
}
