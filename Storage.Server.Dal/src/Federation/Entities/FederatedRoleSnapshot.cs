namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Снимок роли, переносимый между серверами федерации.
/// </summary>
public sealed class FederatedRoleSnapshot
{
    public long Id { get; set; }

    /// <summary>
    /// Глобальный UID сущности.
    /// </summary>
    public Guid Uid { get; set; }

    /// <summary>
    /// Сервер, где сущность создана.
    /// </summary>
    public long? HomeServerId { get; set; }

    /// <summary>
    /// Версия изменения на хоме.
    /// </summary>
    public long FedVersion { get; set; }

    /// <summary>
    /// Имя роли.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Тип роли.
    /// </summary>
    public int Type { get; set; }

    /// <summary>
    /// Локальный ID тенанта.
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// UID тенанта, которому принадлежит роль.
    /// </summary>
    public Guid? CustomerUid { get; set; }

    public string? Email { get; set; }

    public string? ExternalId { get; set; }

    public int Origin { get; set; }
    
    /// <summary>
    /// Признак удаления роли на home-server.
    /// </summary>
    public bool IsTombstone { get; set; }
}
