namespace Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;

/// <summary>
/// DTO основной информации по сущности подписки.
/// </summary>
public sealed class SubscribedEntityInfoDto
{
    /// <summary>
    /// Идентификатор подписанной сущности.
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Тип подписанной сущности.
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Имя фаила или название календаря подписанной сущности.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Mime тип фаила.
    /// </summary>
    public string MimeType { get; set; }

    /// <summary>
    /// Размер файла, null для календарей.
    /// </summary>
    public long? Size { get; set; }

    /// <summary>
    /// Дата создания декументов и календарей.
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Дата последнего события подписанной сущности.
    /// </summary>
    public DateTime? ModifiedAt { get; set; }

    /// <summary>
    /// Идентификатор автора подписанной сущности.
    /// </summary>
    public long? AuthorId { get; set; }

    /// <summary>
    /// Имя автора сущности.
    /// </summary>
    public string AuthorName { get; set; }

    /// <summary>
    /// Статус подписки пользователя.
    /// </summary>
    public bool IsAvailable { get; set; }
}
