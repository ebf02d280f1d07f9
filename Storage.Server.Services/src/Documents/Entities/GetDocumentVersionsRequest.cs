using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities;

#pragma warning disable CS1591

/// <summary>
/// Курсор выбирается keyset по времени и id файла версии, чтобы не зависеть от меняющегося v.N соседних строк.
/// </summary>
public sealed class GetDocumentVersionsRequest
{
    /// <summary>
    /// Cursor paging: leave both After fields null to get the first page.
    /// </summary>
    public long DocumentId { get; set; }

    public DateTime? AfterTimestamp { get; set; }

    /// <summary>
    /// Used together with AfterTimestamp; the file id separates versions created at the same
    /// moment.
    /// </summary>
    public long? AfterFileId { get; set; }

    /// <summary>
    /// Page size; its range is checked by the handler.
    /// </summary>
    public int Count { get; set; }

    public User User { get; set; }
}
