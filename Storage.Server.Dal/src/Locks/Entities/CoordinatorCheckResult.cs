namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Результат проверки процесса-координатора.
/// </summary>
public sealed class CoordinatorCheckResult
{
    /// <summary>
    /// Признак успешности проверки.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Ключ (GUID) процесса, назначенного координатором, либо <c>null</c>.
    /// </summary>
    public Guid? Key { get; set; }

    /// <summary>
    /// Идентификатор назначенного координатора.
    /// </summary>
    public long? Id { get; set; }
}
