// Stand-in for DevGroup.iCalendar (not served by any registry): a removed calendar object, for sync-collection reports.
namespace DevGroup.iCalendar.CalDav.Server.Interfaces;

/// <summary>An object deleted from a calendar, reported as 404 in a sync-collection REPORT.</summary>
public class EventDeleted
{
    public long Id { get; set; }

    public long CalendarId { get; set; }

    public string Uid { get; set; }

    public DateTime LastModificationDate { get; set; }
}
