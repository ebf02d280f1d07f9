// Stand-in for DevGroup.iCalendar (not served by any registry): the VALARM component.
namespace DevGroup.iCalendar.Components;

/// <summary>
/// A reminder. Trigger is relative to the event start (negative = before); TriggerDate is an absolute time.
/// </summary>
public class AlarmDav
{
    public string Action { get; set; } = "DISPLAY";

    public string Description { get; set; }

    public TimeSpan? Trigger { get; set; }

    public DateTime? TriggerDate { get; set; }
}
