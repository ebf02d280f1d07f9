namespace Storage.Server.Contracts.Events;

/// <summary>
/// Event summary carried inside a shared message.
/// </summary>
public class MessageLinkedEventInfo
{
    /// <summary>
    /// Уникальный идентификатор события
    /// </summary>
    public long? Id { get; set; }

    /// <inheritdoc cref="EventDetail.Uid"/>
    public string Uid { get; set; }

    /// <summary>
    /// Название события
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Содержание события
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Дата начала события
    /// </summary>
    public DateTime? Date { get; set; }

    /// <summary>
    /// Продолжительность события в секундах
    /// </summary>
    public long? DurationInSeconds { get; set; }

    /// <inheritdoc cref="EventDetail.OrganizerId"/>
    public long? OrganizerId { get; set; }

    /// <inheritdoc cref="EventDetail.OriginalId"/>
    public long? OriginalId { get; set; }

    /// <summary>
    /// Тип события, используется при сериализации EventRecurringType.
    /// Используется для передачи информации в шаринговое сообщение и обратно при рассылке
    /// </summary>
    public int? Type { get; set; }
}
