namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Kind of a LockStat row, stored as an integer in the "Kind" column.
/// </summary>
public enum LockKind
{
    /// <summary>
    /// Held by one process until LockedUntil.
    /// </summary>
    Ownership = 0,

    /// <summary>
    /// Allows a run at most once per MinInterval.
    /// </summary>
    TimeBased = 1
}
