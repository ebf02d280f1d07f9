/*
 * Carries a document preview request: an optional directory, the document ids, and optional
 * offset, size and sort order.
 */
namespace Storage.Server.Controllers.Services.Entities;

public sealed class DocumentsPreviewRequest
{
    public long? DirectoryId { get; set; }

    public List<long> DocumentIds { get; set; } = null!;

    public long? Offset { get; set; }

    public long? Size { get; set; }

    public int? SortOrder { get; set; }
}
