namespace Storage.Server.Services.Documents.Entities;

#pragma warning disable CS1591

/// <summary>
/// Страница версий документа.
/// </summary>
/// <remarks>
/// Поле HasMore и курсор по времени и Id указывают на следующую страницу.
/// </remarks>
public sealed class DocumentVersionPage
{
    /// <summary>
    /// Starts as an empty list, so a page with no versions is never null.
    /// </summary>
    public List<DocumentVersionItem> Items { get; set; } = new();

    public bool HasMore { get; set; }

    /// <summary>
    /// Copy both cursor fields into the next GetDocumentVersionsRequest; they are meaningful only
    /// while HasMore is true.
    /// </summary>
    public DateTime? NextAfterTimestamp { get; set; }

    public long? NextAfterFileId { get; set; }
}
