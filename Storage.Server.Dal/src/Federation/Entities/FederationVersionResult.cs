namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Результат получения очередной версии изменения.
/// </summary>
public sealed class FederationVersionResult
{
    /// <summary>
    /// UID записи.
    /// </summary>
    public Guid Uid { get; set; }

    /// <summary>
    /// Версия.
    /// </summary>
    public long Version { get; set; }

    /// <summary>
    /// Id заказчика.
    /// </summary>
    public long? CustomerId { get; set; }
}
