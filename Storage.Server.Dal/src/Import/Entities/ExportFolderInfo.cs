/*
 * Describes one folder for export, linked to its parent by ParentId.
 */
namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Export-package projection of a folder.
/// </summary>
public sealed class ExportFolderInfo
{
    public long Id { get; set; }
    public long ParentId { get; set; }

    public string Title { get; set; } = null!;
    public int FolderType { get; set; }
    public bool IsFavorite { get; set; }

    public string CreateBy { get; set; }

    /// <inheritdoc />
    public override string ToString()
    {
        // Joins Id, Title and ParentId with semicolons; for example, Id 5, Title Docs and ParentId
        // 1 give "5;Docs;1".
        return $"{Id};{Title};{ParentId}";
    }
}
