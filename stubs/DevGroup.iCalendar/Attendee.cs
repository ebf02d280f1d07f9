// Stand-in for DevGroup.iCalendar (not served by any registry): the ATTENDEE property.
using System.Net.Mail;
using DevGroup.iCalendar.Enums;

namespace DevGroup.iCalendar;

/// <summary>
/// An attendee: e-mail (written as mailto:), common name, PARTSTAT, RSVP and CUTYPE.
/// </summary>
public class Attendee
{
    public Attendee()
    {
    }

    public Attendee(MailAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        Email = address.Address;
        Name = address.DisplayName;
    }

    public string Email { get; set; }

    public string Name { get; set; }

    public AttendeePartStat PartStat { get; set; } = AttendeePartStat.NeedsAction;

    public bool Rsvp { get; set; }

    public CalendarUseType? CuType { get; set; }

    /// <summary>ROLE parameter (REQ-PARTICIPANT when not set).</summary>
    public string Role { get; set; }
}
