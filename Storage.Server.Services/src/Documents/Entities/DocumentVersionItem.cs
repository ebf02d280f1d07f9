/*
 * Describes one stored version of a document in version list responses, keyed by FileId, with its
 * author, size, source and current-version flag; Capabilities stays null until a caller fills it.
 */
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities;

#pragma warning disable CS1591

/// <summary>
/// Представление v.S в ответах бэкенда версионности документа.
/// </summary>
public sealed class DocumentVersionItem
{
    public long FileId { get; set; }

    public bool IsCurrent { get; set; }

    public string Name { get; set; }

    public DateTime CreatedAt { get; set; }

    public long AuthorId { get; set; }

    public long Size { get; set; }

    public DocumentVersionSource Source { get; set; }

    public long? RestoredFrom { get; set; }

    public int MetadataRevision { get; set; }

    public DocumentVersionCapabilities Capabilities { get; set; }
}
