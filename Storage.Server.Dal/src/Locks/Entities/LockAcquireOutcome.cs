namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Результат попытки физического захвата блокировки.
/// </summary>
public enum LockAcquireOutcome
{
    /// <summary>
    /// Блокировка успешно захвачена.
    /// </summary>
    Acquired,

    /// <summary>
    /// Блокировка удерживается другим процессом.
    /// </summary>
    LockedByAnother,

    /// <summary>
    /// Не наша очередь на захват блокировки.
    /// </summary>
    NotOurTurn,

    /// <summary>
    /// Блокировки по такой entity_id не существует.
    /// </summary>
    NotFound
}
