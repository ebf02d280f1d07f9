namespace Storage.Server.Contracts.Events;

/// <summary>
/// Посещение события
/// </summary>
public sealed class EventAttending
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор события
    /// </summary>
    public long EventId { get; set; }

    /// <summary>
    /// Идентификатор посетившего(-ей) событие
    /// </summary>
    public long ContactId { get; set; }

    /// <summary>
    /// Дата начала проведения посещения события
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Дата окончания проведения посещения события
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Тип посещения
    /// </summary>
    public AttendingType Type { get; set; }

    /// <summary>
    /// Комментарий к посещению
    /// </summary>
    public string Description { get; set; }

#pragma warning disable CA1000
    /// <summary>
    /// Сравнивает два объекта с состоянием
    /// </summary>
    public static bool Equals(EventAttending objA, EventAttending objB)
    {
        // Only StartDate, EndDate, Type and Description are compared; Id, EventId and ContactId
        // are ignored, so attendances of different contacts can be equal.
        ArgumentNullException.ThrowIfNull(objB, nameof(objB));
        ArgumentNullException.ThrowIfNull(objA, nameof(objA));
        // The unqualified Equals calls here bind to object.Equals(object, object), not to this
        // method, because the argument types differ; nullable dates are boxed and compared by
        // value.
        return Equals(objA.StartDate, objB.StartDate) && Equals(objA.EndDate, objB.EndDate) &&
               Equals(objA.Type, objB.Type) && Equals(objA.Description, objB.Description);
    }
#pragma warning restore CA1000
}
