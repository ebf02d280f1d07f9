namespace Storage.Server.Contracts.Events;

/// <summary>
/// Категория события
/// </summary>
public sealed class EventCategory
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Наименование категории
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Цвет
    /// </summary>
    public string Color { get; set; }

    /// <summary>
    /// Порядок в UI
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// Идентификатор иконки
    /// </summary>
    public long? IconId { get; set; }

    /// <summary>
    /// Организация Юзера
    /// </summary>
    public long? CustomerId { get; set; }

    /// <summary>
    /// системный юзер
    /// </summary>
    public long? UserId { get; set; }
}
