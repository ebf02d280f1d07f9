namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Входной контракт для отложенного перемещения писем.
/// </summary>
public sealed class EmailMessageSnoozeRequest
{
    /// <summary>
    /// Идентификаторы писем для отложенного перемещения.
    /// </summary>
    public ICollection<long> MessageIds { get; set; }

    /// <summary>
    /// Задержка возврата в секундах.
    /// </summary>
    public long SnoozeDelaySeconds { get; set; }
}
