/*
 * Holds slim message metadata for export. Unread, Importance and IsRemoved are stored as int
 * values rather than bool.
 */
namespace Storage.Server.Dal.Import.Entities;

/// <summary>Slim message metadata used for export.</summary>
public sealed class ExportEmailMessageInfo
{
    public int Id { get; set; }
    public int Unread { get; set; }
    public int Importance { get; set; }

    public int IsRemoved { get; set; }

    public string? Uidl { get; set; }
}
