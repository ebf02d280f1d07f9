/*
 * Carries a document's metadata: name and description, status and type, sizes and mime types. It
 * also holds the ids of its file, revision, directory, owner, and its original, preview and
 * offline files, plus sharing and rights flags.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Contracts.Entities;

public sealed class DocumentInfo
{
    public long Id { get; set; }
    public long FileId { get; set; }
    public long? RevisionId { get; set; }
    public string Hash { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public long DirectoryId { get; set; }
    public long? SourceDirectoryId { get; set; }
    public DateTime? Timestamp { get; set; }
    public DateTime? Date { get; set; }
    public int Status { get; set; }
    public DocumentType Type { get; set; }
    /// <summary>
    /// Favorite and Read are nullable, so their absence is null rather than zero.
    /// </summary>
    public long? Favorite { get; set; }
    public long? Read { get; set; }
    public long Size { get; set; }
    public long TotalSize { get; set; }
    public long? OwnerId { get; set; }
    public string MimeType { get; set; }

    /// <summary>
    /// Content type, изначальный который был при загрузке.
    /// </summary>
    public string OriginalMimeType { get; set; }
    public long? OriginalFileId { get; set; }
    public long? PreviewFileId { get; set; }
    public long? OfflineFileId { get; set; }
    public bool HasShared { get; set; }
    public bool HasRights { get; set; }
}
