/*
 * Holds one calendar for export with its owner, tenant, colors and alert type. Id is an int, the
 * same type as ExportEvent.CalendarId, and CalDavGuid is a non-nullable string.
 */
namespace Storage.Server.Dal.Import;

/// <summary>
/// Calendar row used by the export/import path.
/// </summary>
public sealed class ExportCalendar
{
    public int Id { get; set; }

    public string OwnerId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }

    public int Tenant { get; set; }

    public string? TextColor { get; set; }

    public string? BackColor { get; set; }

    public string CalDavGuid { get; set; }

    public int AlertType { get; set; }
}
