/*
 * Replication payload for a tenant that shares Uid, HomeServerId, FedVersion and IsTombstone with
 * the other snapshots. ParentUid names the parent tenant by its global UID rather than by a local
 * id.
 */
namespace Storage.Server.Dal.Federation.Entities;

public sealed class FederatedCustomerSnapshot
{
    public long Id { get; set; }

    public Guid Uid { get; set; }

    public long? HomeServerId { get; set; }

    public long FedVersion { get; set; }

    /// <summary>Численный статус тенанта.</summary>
    public short Status { get; set; }

    public string? Title { get; set; }

    public string? Company { get; set; }

    public string? Description { get; set; }

    public string? Alias { get; set; }

    public string? Domain { get; set; }

    public string? Culture { get; set; }

    /// <summary>Глобальный UID родительской организации (иерархия тенантов).</summary>
    public Guid? ParentUid { get; set; }

    public bool IsTombstone { get; set; }
}
