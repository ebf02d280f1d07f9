namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Строка страницы локальных id для обхода снапшота: (Uid субъекта, локальный id).
/// Курсором страницы является Id субъекта.
/// </summary>
public sealed class FederationSnapshotIdRow
{
    /// <summary>
    /// The subject's global id, which a remote server can resolve; the local Id alone does not
    /// identify it there.
    /// </summary>
    public System.Guid SubjectUid { get; set; }
    /// <summary>
    /// Local id and page cursor: the next page asks for ids after the last one seen.
    /// </summary>
    public long Id { get; set; }
}
