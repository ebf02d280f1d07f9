/*
 * Holds one calendar event for an export package, tying it to an owner, a tenant and a calendar by
 * CalendarId.
 */
namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Export-package projection of a calendar event.
/// </summary>
public sealed class ExportEvent
{
    public long Id { get; set; }
    public string OwnerId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int Tenant { get; set; }
    public int CalendarId { get; set; }

    /// <summary>
    /// StartDate, EndDate and UpdateDate are non-nullable, so each defaults to DateTime.MinValue
    /// when it is never assigned.
    /// </summary>
    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public DateTime UpdateDate { get; set; }

    public bool AllDayLong { get; set; }

    public int AlertType { get; set; }

    public string? Rrule { get; set; }

    public string Status { get; set; }

    public bool HasAttachments { get; set; }

    public string? Uid { get; set; }
}
