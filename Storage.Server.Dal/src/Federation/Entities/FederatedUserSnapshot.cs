namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Снимок пользователя, переносимый между серверами федерации.
/// </summary>
public sealed class FederatedUserSnapshot
{
    /// <summary>
    /// Локальный ID пользователя на home-server.
    /// </summary>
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
    /// Логин пользователя.
    /// </summary>
    public string? Login { get; set; }

    /// <summary>
    /// Имя пользователя.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Тип пользователя.
    /// </summary>
    public int Type { get; set; }

    /// <summary>
    /// Статус пользователя.
    /// </summary>
    public short Status { get; set; }

    /// <summary>
    /// Локальный ID тенанта.
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// UID тенанта, которому принадлежит пользователь.
    /// </summary>
    public Guid? CustomerUid { get; set; }

    /// <summary>
    /// UID контакта, связанного с пользователем.
    /// </summary>
    public Guid? ContactUid { get; set; }

    /// <summary>
    /// Логин контакта, связанного с пользователем.
    /// </summary>
    public string? ContactLogin { get; set; }

    /// <summary>
    /// Email контакта, связанного с пользователем.
    /// </summary>
    public string? ContactEmail { get; set; }

    /// <summary>
    /// Признак удаления пользователя на home-server.
    /// </summary>
    public bool IsTombstone { get; set; }

    /// <summary>
    /// Ключ avatar-медиа на home-server.
    /// </summary>
    public string? AvatarKey { get; set; }
}
