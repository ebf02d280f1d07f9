namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Курсор репликации по серверу-источнику.
/// </summary>
public sealed class ReplicationCursorEntity
{
    /// <summary>
    /// ID сервера-источника.
    /// </summary>
    public long SourceServerId { get; set; }

    /// <summary>
    /// Id последней применённой записи.
    /// </summary>
    public long LastAppliedId { get; set; }

    /// <summary>Время последнего обновления курсора.</summary>
    public DateTime UpdatedAt { get; set; }
}
