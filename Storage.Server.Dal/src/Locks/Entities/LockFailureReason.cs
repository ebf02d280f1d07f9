namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Причина неудачной попытки захватить блокировку.
/// </summary>
public enum LockFailureReason
{
    /// <summary>
    /// Отказа не было.
    /// </summary>
    None,

    /// <summary>
    /// Блокировка занята другим процессом.
    /// </summary>
    LockedByOther,

    /// <summary>
    /// Минимальный интервал обновления ещё не прошёл.
    /// </summary>
    MinIntervalNotPassed
}
