/*
 * Describes one file version for export, linked to its folder by FolderId, with its size kept as a
 * long in Length.
 */
namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Export-package projection of a file version.
/// </summary>
public sealed class ExportFileInfo
{
    public long Id { get; set; }
    public long FolderId { get; set; }

    public long Version { get; set; }
    public string? Title { get; set; } = null!;

    public string CreateBy { get; set; }
    public string? Comment { get; set; }
    public bool IsFavorite { get; set; }

    public long? UserId { get; set; }
    public long Length { get; set; }

    /// <inheritdoc />
    public override string ToString()
    {
        // Builds a short log label with no colon after Id; for example, Title "a.txt" and Id 7
        // give "Title:a.txt;Id7".
        return $"Title:{Title};Id{Id}";
    }
}
