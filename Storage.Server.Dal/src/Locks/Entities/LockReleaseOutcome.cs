namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Результат попытки освобождения блокировки.
/// </summary>
public enum LockReleaseOutcome
{
    /// <summary>
    /// Блокировка успешно освобождена.
    /// </summary>
    Released,

    /// <summary>
    /// Блокировка принадлежит другому процессу.
    /// </summary>
    NotOwned,

    /// <summary>
    /// Блокировка уже была освобождена.
    /// </summary>
    AlreadyReleased
}
