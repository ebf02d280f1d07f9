namespace Storage.Server.Contracts.Events;

/// <summary>
/// Событие для календаря
/// </summary>
public sealed class Event
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор единичного события
    /// Если это повторяющееся событие (то есть осуществляется параллельный возврат записей), являющиеся его экземплярами,
    /// то SId будет равен идентификатору события, а Id будет идентификатором, который представляет этот конкретный экземпляр
    /// </summary>
    public long SingleId { get; set; }

    /// <summary>
    /// Дата начала проведения посещения события
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Дата последней модификации события
    /// </summary>
    public DateTime LastModificationDate { get; set; }

    /// <summary>
    /// Статус события
    /// </summary>
    public EventStatus Status { get; set; }

    /// <summary>
    /// Детали события. Модель, которая может использоваться в качестве типа события, является базовой для всех или для управляемого
    /// </summary>
    public EventDetail Details { get; set; }

    // ReSharper disable once InconsistentNaming
    /// <inheritdoc />
    public override string ToString()
    {
        // Details may be null; interpolation then renders the name as empty.
        return $"{Date} {Details?.Name} {Id}";
    }
}
