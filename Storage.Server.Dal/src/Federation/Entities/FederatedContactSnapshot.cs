/*
 * Replication payload for a contact. Uid names the contact globally, while Id is a separate
 * number. HomeServerId and FedVersion tie the contact to a change version on its home server.
 * IsTombstone marks the contact as deleted while the row itself is still sent.
 */
namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Снимок контакта, переносимый между серверами федерации.
/// </summary>
public sealed class FederatedContactSnapshot
{
    public long Id { get; set; }

    public Guid Uid { get; set; }

    public long? HomeServerId { get; set; }

    /// <summary>
    /// Версия изменения на хоме.
    /// </summary>
    public long FedVersion { get; set; }

    public string? Login { get; set; }

    public string? Jid { get; set; }

    public int Type { get; set; }

    public string? FullName { get; set; }

    public string? Surname { get; set; }

    public string? FirstName { get; set; }

    public string? MiddleName { get; set; }

    public string? Email { get; set; }

    public string? PhoneNumber { get; set; }

    public int State { get; set; }

    public bool IsTombstone { get; set; }
}
