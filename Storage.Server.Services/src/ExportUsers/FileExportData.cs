/*
 * Flat record of one exported file's metadata: its id, version, favourite flag, folder id, title,
 * creator, comment, length and optional user id.
 */
namespace Storage.Server.Services.ExportUsers;

public sealed class FileExportData
{
    public long Id { get; set; }

    public long Version { get; set; }

    public bool IsFavorite { get; set; }

    public long FolderId { get; set; }

    public string Title { get; set; }

    public string CreateBy { get; set; }

    public string Comment { get; set; }

    public long Length { get; set; }

    public long? UserId { get; set; }

    /// <summary>
    /// Only Id and Title appear; for example, Id 5 and Title a.pdf give "Id:5;Title:a.pdf".
    /// </summary>
    public override string ToString()
    {
        return $"Id:{Id};Title:{Title}";
    }
}
