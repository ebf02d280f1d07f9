namespace Storage.Server.Contracts.Events;

/// <summary>
/// Информация об удаленном событии
/// </summary>
public sealed class EventDeletedData
{
    /// <summary>
    /// Идентификатор события
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// календарь
    /// </summary>
    public long CalendarId { get; set; }

    /// <summary>
    /// ЮИД события
    /// </summary>
    public string Uid { get; set; }

    /// <summary>
    /// Дата последней модификации события
    /// </summary>
    public DateTime LastModificationDate { get; set; }
}
