namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Состояние синхронизации аватара у субъекта реплики.
/// </summary>
public sealed class FederationReplicaAvatarState
{
    public long Id { get; set; }

    public Guid Uid { get; set; }

    public long? ContactId { get; set; }

    /// <summary>
    /// The key from the home server beside the key already applied. When they differ, the avatar
    /// still needs syncing.
    /// </summary>
    public string? FedAvatarKey { get; set; }

    public string? FedAvatarApplied { get; set; }
}
