/*
 * Stored file group that can belong to a customer and carries a system flag, a deletion flag,
 * creation and update stamps, file include and exclude masks, and a MIME check string.
 */
namespace Storage.Server.Dal.FileGroups.Entities;

public sealed class FileGroup
{
    public long Id { get; set; }

    public int? CustomerId { get; set; }

    public string? Name { get; set; }

    public bool IsSystem { get; set; }

    public DateTime CreatedAt { get; set; }

    public long? CreatedBy { get; set; }

    public DateTime UpdatedAt { get; set; }

    public long? UpdatedBy { get; set; }

    public bool IsDeleted { get; set; }

    public string? IncludeFilesMask { get; set; }

    public string? ExcludeFilesMask { get; set; }

    public string? MimeTypeCheck { get; set; }
}
