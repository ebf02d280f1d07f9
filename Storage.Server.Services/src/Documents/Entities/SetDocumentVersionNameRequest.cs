using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities;

#pragma warning disable CS1591

/// <summary>
/// Переименование по v.S не меняет порядковый номер v.N и все остальные версии документа.
/// </summary>
public sealed class SetDocumentVersionNameRequest
{
    public long DocumentId { get; set; }

    public long FileId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Must equal the version's current MetadataRevision; this guards against a rename based on
    /// stale data.
    /// </summary>
    public int ExpectedRevision { get; set; }

    /// <summary>
    /// Request id sent with the rename.
    /// </summary>
    public string RequestId { get; set; }

    public User User { get; set; }
}
