namespace Storage.Server.Dal.Locks.Entities;

using System;

/// <summary>
/// Результат операции блокировки
/// </summary>
public sealed class LockResult
{
    /// <summary>
    /// Успешность
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Код блокировки
    /// </summary>
    public Guid ReservationId { get; set; }

    /// <summary>
    /// Время до, которого лейбл заблокирован
    /// </summary>
    public DateTime LockedUntil { get; set; }

    /// <summary>
    /// Причина неудачной попытки захватить блокировку (отличить занятость другим процессом от ещё не наступившего минимального интервала).
    /// </summary>
    public LockFailureReason FailureReason { get; set; }
}
