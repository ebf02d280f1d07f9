namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Результат попытки атомарного захвата блокировки.
/// </summary>
public sealed class LockAcquireResult
{
    /// <summary>
    /// Acquired, LockedByAnother, NotOurTurn or NotFound; only NotFound leaves Lock empty.
    /// </summary>
    public LockAcquireOutcome Outcome { get; set; }

    /// <summary>
    /// Актуальная запись блокировки. Заполняется всегда, кроме случая <see cref="LockAcquireOutcome.NotFound"/>.
    /// </summary>
    public LockStatRecord? Lock { get; set; }

    /// <summary>
    /// Круг блокировки владельца. Заполняется только при <see cref="LockAcquireOutcome.NotOurTurn"/>.
    /// </summary>
    public int? OurRound { get; set; }

    /// <summary>
    /// Минимальный круг блокировки среди незаблокированных. Заполняется только при <see cref="LockAcquireOutcome.NotOurTurn"/>.
    /// </summary>
    public int? MinRound { get; set; }
}
