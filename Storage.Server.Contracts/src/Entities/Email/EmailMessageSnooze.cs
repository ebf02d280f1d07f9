namespace Storage.Server.Contracts.Entities.Email;

/// <summary>
/// Запись об отложенном перемещении письма обратно в исходную папку.
/// </summary>
public sealed class EmailMessageSnooze
{
    /// <summary>
    /// Идентификатор письма.
    /// </summary>
    public long MessageId { get; set; }

    /// <summary>
    /// Идентификатор исходной папки.
    /// </summary>
    public long OriginalFolderId { get; set; }

    /// <summary>
    /// Время возврата письма из отложенных.
    /// </summary>
    public DateTime SnoozeUntilUtc { get; set; }

    /// <summary>
    /// Дата создания записи.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
