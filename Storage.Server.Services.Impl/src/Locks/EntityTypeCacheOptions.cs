namespace Storage.Server.Services.Impl.Locks;

/// <summary>
/// Sync options for one <c>EntityType</c> cache.
/// </summary>
public sealed class EntityTypeCacheOptions
{
    /// <summary>Numeric identifier of the entity type.</summary>
    public int EntityType { get; set; }

    /// <summary>Requested lock duration in DB.</summary>
    public TimeSpan LockDuration { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// If <c>LockedUntil - now &lt;= RenewThreshold</c>, the entry enters the renewal batch
    /// on the next sync.
    /// </summary>
    public TimeSpan RenewThreshold { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Periodicity of the background sync cycle: renewal batch + eviction batch.
    /// 30 sec — 120 calls/hour/instance even at full load.
    /// </summary>
    public TimeSpan SyncInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Entry Idle grace period. If the entry has been in <c>Idle</c> for longer than this period, the
    /// cache considers the entity forgotten — it removes the entry and releases the lock in DB.
    /// </summary>
    public TimeSpan ReactivationWindow { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Passed to <c>LockAcquireRequest.RoundAllowance</c> with each lock request.
    /// </summary>
    public int RoundAllowance { get; set; } = 1;

    /// <summary>
    /// If DB has returned <c>LockedByAnother</c>, we remember this fact in the entry: until
    /// <c>LockedUntil</c> of the refusal or this interval from "now", whichever comes first, we
    /// answer every repeated Declare/Acquire with a refusal from the cache, without calls to the
    /// store. When it expires, the next Declare/Acquire repeats the DB attempt.
    /// </summary>
    public TimeSpan LockedByAnotherRecheckInterval { get; set; } = TimeSpan.FromSeconds(20);
}
