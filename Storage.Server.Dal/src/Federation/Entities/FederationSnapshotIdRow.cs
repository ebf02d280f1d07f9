namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Строка снимка по явному списку Id.
/// </summary>
public sealed class FederationSnapshotIdRow
{
    /// <summary>
    /// Id записи на стороне источника.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Uid записи на стороне источника.
    /// </summary>
    public Guid Uid { get; set; }

    /// <summary>
    /// FedVersion записи на стороне источника.
    /// </summary>
    public long FedVersion { get; set; }
}
