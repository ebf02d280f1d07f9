using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Locks;
using Storage.Server.Dal.Locks.Entities;
using Storage.Server.Services.Locks;

namespace Storage.Server.Services.Impl.Locks;

/// <summary>
/// Cache for one <c>EntityType</c>: stores the locks this process holds or was refused on
/// entities of this type, one entry per <c>(entity_id, aspect)</c>. Repeated requests with the
/// same <c>(entity_id, aspect)</c> within one process turn into pure in-memory responses without
/// contact with the store.
///
/// Background sync (every <see cref="EntityTypeCacheOptions.SyncInterval"/>) closes two flows:
///
/// 1. <b>Renew</b>: locks with <c>LockedUntil</c> close to the current time are extended in batch
///    via <see cref="ILockStatRepository.RenewBatchAsync"/>. A lock the store does not renew is
///    lost and evicted.
///
/// 2. <b>Evict</b>: entries that have been in <c>Idle</c> for longer than
///    <see cref="EntityTypeCacheOptions.ReactivationWindow"/> are considered forgotten — the
///    consumer has stopped working with the entity for a while, and we release the lock in
///    batch via <see cref="ILockStatRepository.ReleaseBatchAsync"/>.
///
/// This class knows nothing about scheduling; it just fills the dictionary and syncs when asked.
///
/// On eviction the entity is told through the <c>onEvict</c> delegate passed when the lock was
/// obtained; it receives <c>(entityType, entityId)</c>.
/// </summary>
internal sealed class EntityTypeCache
{
    private readonly EntityTypeCacheOptions _options;
    private readonly ILockStatRepository _lockStats;
    private readonly IProcessRegistryService _processRegistry;
    private readonly ILogger _logger;
    private readonly ISessionProvider _sessionProvider;

    private readonly
        System.Collections.Concurrent.ConcurrentDictionary<(string EntityId, string Aspect),
            CachedLockEntry> _entries = new();

    // Cumulative counters of this cache instance.
    private long _totalAcquired;
    private long _totalReactivated;
    private long _totalEvicted;
    private long _totalLost;

    // Counters of the last sync.
    private long _lastRenewed;
    private long _lastEvicted;

    public EntityTypeCache(
        EntityTypeCacheOptions options,
        ILockStatRepository lockStats,
        IProcessRegistryService processRegistry,
        ILogger logger,
        ISessionProvider sessionProvider)
    {
        _options = options;
        _lockStats = lockStats;
        _processRegistry = processRegistry;
        _logger = logger;
        _sessionProvider = sessionProvider;
    }

    public int EntityType => _options.EntityType;

    public TimeSpan SyncInterval => _options.SyncInterval;

    /// <summary>
    /// Requests a lock on a single aspect. Mode:
    /// <list type="bullet">
    ///   <item><c>acquire = false</c> — declare. On success the entry is returned in <c>Idle</c> (or the current one if already held).</item>
    ///   <item><c>acquire = true</c> — acquire. On success the entry is returned in <c>Busy</c>; on a refusal <c>null</c>.</item>
    /// </list>
    ///
    /// Sequence:
    /// <list type="number">
    ///   <item><b>Cached and relevant</b>: <see cref="TryResolveCached"/> returns the result out of the cache, checked once before and once after taking the per-entry <see cref="CachedLockEntry.Lock"/>. A successful acquire transitions Idle → Busy.</item>
    ///   <item><b>Request to DB</b>: <see cref="ILockStatRepository.TryAcquireOwnershipAsync"/> on a single <c>(entity_id, entity_type, aspect)</c>.</item>
    ///   <item><b>Success</b>: updates the entry with the reservation and <c>OnEvict</c>. For declare, Idle; for acquire, Busy.</item>
    ///   <item><b>Refusal by another owner</b>: the <see cref="CachedLockEntry.LockedByAnother"/> flag and <see cref="CachedLockEntry.LockedUntilUtc"/> are stored so the next declare/acquire is answered from the cache until then.</item>
    /// </list>
    /// </summary>
    internal async Task<CachedLockEntry?> RequestAsync(
        string entityId,
        string aspect,
        string? description,
        bool acquire,
        Func<int, string, CancellationToken, Task> onEvict,
        CancellationToken cancellationToken = default)
    {
        // Entries are created on first request and stay in the dictionary even after a refusal, so
        // the refusal cache and the per-entry lock live on the same object across calls.
        var entry = _entries.GetOrAdd((entityId, aspect), key => new CachedLockEntry(_options.EntityType, key.EntityId, key.Aspect));

        // The first check runs without the per-entry semaphore, so a cached hit never waits behind
        // another caller's DB round trip on the same key.
        if (TryResolveCached(entry, acquire, out var cached, out var reason))
        {
            LogCached(entityId, aspect, acquire, cached is not null, reason!);
            return cached;
        }

        await entry.Lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The second check is needed because another caller may have finished a DB request
            // while this one waited on the semaphore; without it both would contact the store for
            // the same key.
            if (TryResolveCached(entry, acquire, out cached, out reason))
            {
                LogCached(entityId, aspect, acquire, cached is not null, reason!);
                return cached;
            }

            // The session is taken only after both cache checks miss, so cache hits never open a
            // DB session.
            using var ctx = _sessionProvider.Get();
            var request = new LockAcquireRequest(
                EntityType: _options.EntityType,
                EntityId: entityId,
                Aspect: aspect,
                Kind: LockKind.Ownership,
                LockDuration: _options.LockDuration,
                MinInterval: null,
                ProcessType: _processRegistry.ProcessType,
                ProcessId: _processRegistry.ProcessId,
                RoundAllowance: _options.RoundAllowance,
                Description: description);

            var result = await _lockStats.TryAcquireOwnershipAsync(ctx, request, cancellationToken)
                .ConfigureAwait(false);

            if (result.Outcome == LockAcquireOutcome.Acquired)
            {
                lock (entry.Sync)
                {
                    entry.LockedByAnother = false;
                    // On success the store is expected to return both a reservation id and a
                    // LockedUntil; the null-forgiving operators make a missing value throw here
                    // rather than store a default.
                    entry.ReservationId = result.Lock!.ReservationId!.Value;
                    entry.LockedUntilUtc = result.Lock.LockedUntil!.Value;
                    // The delegate is replaced on every success, so eviction notifies whichever
                    // caller last obtained the lock through the DB.
                    entry.OnEvict = onEvict;
                    entry.Description = description; // Update the description on each success — it could have changed since the last insert.
                    if (acquire)
                    {
                        entry.State = CachedLockState.Busy;
                    }
                    else
                    {
                        entry.State = CachedLockState.Idle;
                        // IdleSinceUtc starts the ReactivationWindow countdown; a declare that
                        // re-obtains the lock restarts that window.
                        entry.IdleSinceUtc = DateTime.UtcNow;
                    }
                }

                Interlocked.Increment(ref _totalAcquired);

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Lock {EntityType}/{EntityId}/{Aspect} {Mode} via DB by process " +
                        "{ProcessId}: reservation={ReservationId}, lockedUntil={LockedUntil:O}",
                        _options.EntityType, entityId, aspect,
                        acquire
                            ? "acquired"
                            : "declared",
                        _processRegistry.ProcessId, entry.ReservationId, entry.LockedUntilUtc);
                }

                return entry;
            }

            // Refusal. Storing LockedByAnother and LockedUntilUtc allows answering the next
            // declare/acquire from cache until LockedUntilUtc.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Lock {EntityType}/{EntityId}/{Aspect} {Mode} refused by DB for process " +
                    "{ProcessId}: outcome={Outcome}, owner={OwnerId}, ownerAlive={OwnerAlive}, " +
                    "lockedUntil={LockedUntil:O}, ourRound={OurRound}, minRound={MinRound}",
                    _options.EntityType, entityId, aspect,
                    acquire
                        ? "acquire"
                        : "declare",
                    _processRegistry.ProcessId,
                    result.Outcome, result.Lock?.LockOwnerId, result.Lock?.IsOwnerAlive,
                    result.Lock?.LockedUntil, result.OurRound, result.MinRound);
            }

            // Only LockedByAnother is cached; any other non-success outcome returns null without
            // touching the entry, so the next request goes to the DB again.
            if (result.Outcome == LockAcquireOutcome.LockedByAnother)
            {
                lock (entry.Sync)
                {
                    // Refusals are remembered for at most the recheck interval; for example, with
                    // the default 20 seconds and a refused lock whose LockedUntil is 5 seconds
                    // away, the recheck happens after 5 seconds.
                    var until = DateTime.UtcNow + _options.LockedByAnotherRecheckInterval;
                    if (result.Lock?.LockedUntil is { } nextDbCheck && nextDbCheck < until)
                    {
                        until = nextDbCheck; // Do not exceed the refused response's own lockedUntil.
                    }

                    entry.LockedByAnother = true;
                    entry.LockedUntilUtc = until;

                    // An Idle entry no longer holds the lock: it leaves Idle so the background
                    // sync neither renews nor evicts it; once LockedUntilUtc passes, the next
                    // request goes to the DB again.
                    if (entry.State == CachedLockState.Idle)
                    {
                        entry.State = CachedLockState.None;
                        entry.IdleSinceUtc = null;
                    }
                }
            }

            return null;
        }
        finally
        {
            entry.Lock.Release();
        }
    }

    /// <summary>
    /// Relevance check and cached retrieval under the entry's sync object.
    /// Returns <c>true</c> when the cache knows the answer (given in <paramref name="result"/> and <paramref name="reason"/>);
    /// <c>false</c> means that DB still needs to be contacted.
    /// </summary>
    private static bool TryResolveCached(CachedLockEntry entry, bool acquire, out CachedLockEntry? result, out string? reason)
    {
        result = null;
        reason = null;
        lock (entry.Sync)
        {
            // Lost or Evicting entries answer with a null result, which the caller treats as a
            // refusal until the entry leaves the dictionary.
            if (entry.Lost || entry.State == CachedLockState.Evicting)
            {
                reason = entry.Lost
                             ? "lock lost (renew failed), entry is being evicted"
                             : "entry is being evicted";
                return true;
            }

            switch (entry.State)
            {
                case CachedLockState.Busy:
                    // Acquire on our Busy: refused, the lock is already in use in this process.
                    // Declare on our Busy: nothing to declare — we already hold it and return the current entry.
                    if (!acquire)
                    {
                        result = entry;
                    }

                    reason = "lock owned by this process and busy";
                    return true;

                case CachedLockState.Idle:
                    // If LockedUntil has already expired, the cached lock can no longer be
                    // trusted: miss the cache and go to the DB.
                    if (entry.LockedUntilUtc <= DateTime.UtcNow)
                    {
                        return false;
                    }

                    if (acquire)
                    {
                        // Reactivation from Idle to Busy happens under entry.Sync without any DB
                        // call, relying on LockedUntilUtc still being in the future.
                        entry.State = CachedLockState.Busy;
                        entry.IdleSinceUtc = null;
                    }

                    reason = "lock owned by this process (idle)";
                    result = entry;
                    return true;

                // Covers None and any other state; a fresh entry or one demoted after a refusal
                // goes to the DB once its recheck time has passed.
                default:

                    // Check the refusal cache as well.
                    if (entry is {LockedByAnother: true, LockedUntilUtc: var next} && next > DateTime.UtcNow)
                    {
                        reason = $"locked by another process, recheck at {next:O}";
                        return true;
                    }

                    return false;
            }
        }
    }

    /// <summary>
    /// Release: the entry transitions to <see cref="CachedLockState.Idle"/> (not
    /// removed from dictionary until sync detects eviction).
    /// </summary>
    public void Release(CachedLockEntry entry)
    {
        lock (entry.Sync)
        {
            // A Release on an entry that is not Busy is ignored, so a repeated Release or a
            // Release after eviction does not put it back into Idle.
            if (entry.State != CachedLockState.Busy)
            {
                return;
            }

            entry.State = CachedLockState.Idle;
            entry.IdleSinceUtc = DateTime.UtcNow;
        }

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug(
                "Lock {EntityType}/{EntityId}/{Aspect} released to Idle ({Description}), lockedUntil={LockedUntil:O}",
                _options.EntityType, entry.EntityId, entry.Aspect, entry.Description, entry.LockedUntilUtc);
        }
    }

    // ===================== Background sync =====================

    /// <summary>
    /// A tick of the background cycle. Iterates the dictionary:
    /// <list type="bullet">
    ///   <item><b>Busy</b> with <c>LockedUntilUtc &lt;= now + RenewThreshold</c> → to the renewal package.</item>
    ///   <item><b>Idle</b> >= ReactivationWindow — for the eviction package (State is preemptively Evicting); other Idle entries near expiry → to the renewal package.</item>
    ///   <item>The rest is left alone.</item>
    /// </list>
    /// Renewal and eviction use one session. If the renewal does not return an entry
    /// (<see cref="ILockStatRepository.RenewBatchAsync"/>) — the entry transitions to Lost, is
    /// removed from the dictionary and <c>OnEvict</c> is called in the same tick.
    /// </summary>
    public async Task SyncAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var renewBoundary = now + _options.RenewThreshold;
        // An entry is evicted when IdleSinceUtc is at or before this boundary; for example, with
        // the default 5 minute window and a sync at 12:10, entries idle since 12:05 or earlier are
        // evicted.
        var evictBoundary = now - _options.ReactivationWindow;

        var toRenew = new List<CachedLockEntry>();
        var toEvict = new List<CachedLockEntry>();

        foreach (var entry in _entries.Values)
        {
            lock (entry.Sync)
            {
                switch (entry.State)
                {
                    case CachedLockState.Busy:
                        // With the default 10 minute LockDuration and 3 minute RenewThreshold, a
                        // lock is renewed once fewer than 3 minutes remain, giving several 30
                        // second syncs before it expires.
                        if (entry.LockedUntilUtc <= renewBoundary)
                        {
                            toRenew.Add(entry);
                        }

                        break;

                    case CachedLockState.Idle:
                        // Idle Grace: the entry should have lived in Idle for longer than the
                        // ReactivationWindow without being re-acquired or revisited by declare.
                        // Transition to Evicting and add to toEvict.
                        if (entry.IdleSinceUtc is {} since && since <= evictBoundary)
                        {
                            entry.State = CachedLockState.Evicting;
                            toEvict.Add(entry);
                        }
                        else if (entry.LockedUntilUtc <= renewBoundary)
                            // Idle entries within the ReactivationWindow keep their lock renewed.
                        {
                            toRenew.Add(entry);
                        }

                        break;
                }
            }
        }

        // If there's nothing to do, don't spend DB connection.
        if (toRenew.Count == 0 && toEvict.Count == 0)
        {
            return;
        }

        using var ctx = _sessionProvider.Get();
        var renewedCount = 0;
        // Renewal runs before eviction, and lost entries from renewal are evicted inside
        // ProcessRenewAsync using the same session.
        if (toRenew.Count > 0)
        {
            renewedCount = await ProcessRenewAsync(ctx, toRenew, ct).ConfigureAwait(false);
        }

        var evictedCount = 0;
        if (toEvict.Count > 0)
        {
            evictedCount = await ProcessEvictAsync(ctx, toEvict, ct).ConfigureAwait(false);
        }

        Interlocked.Exchange(ref _lastRenewed, renewedCount);
        Interlocked.Exchange(ref _lastEvicted, evictedCount);

        if (renewedCount > 0 || evictedCount > 0)
        {
            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.LogTrace(
                    "Sync for entity type {EntityType}: renewed={Renewed}, evicted={Evicted}",
                    _options.EntityType, renewedCount, evictedCount);
            }
        }
    }

    private async Task<int> ProcessRenewAsync(ISessionContext ctx, List<CachedLockEntry> toRenew, CancellationToken ct)
    {
        var reservationIds = toRenew.Select(e => e.ReservationId).ToArray();
        IReadOnlyDictionary<Guid, DateTime> actualByReservation;

        try
        {
            // A reservation missing from the returned map counts as lost; the map's LockedUntil
            // value replaces the cached one.
            actualByReservation = await _lockStats.RenewBatchAsync(ctx, reservationIds, _options.LockDuration, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Batch renew failed for entity type {EntityType}, count {Count}",
                _options.EntityType, reservationIds.Length);
            // If the whole batch fails, no entry is marked lost; every entry stays as it was and
            // is retried on the next sync.
            return 0;
        }

        var lostEntries = new List<CachedLockEntry>();
        var renewedCount = 0;
        foreach (var entry in toRenew)
        {
            if (actualByReservation.TryGetValue(entry.ReservationId, out var newLockedUntil))
            {
                lock (entry.Sync)
                {
                    entry.LockedUntilUtc = newLockedUntil;
                }

                renewedCount++;
            }
            else
            {
                // Lock lost — the entry is evicted below, and the entity must consider itself
                // no longer locked.
                entry.Lost = true;
                lostEntries.Add(entry);
                Interlocked.Increment(ref _totalLost);
                _logger.LogWarning(
                    "Lock lost for {EntityType}/{EntityId} ({Description})",
                    _options.EntityType, entry.EntityId, entry.Description);
            }
        }

        // The lost entries — Release + evict + Remove per entry.
        // Release failures are logged and do not stop the rest.
        foreach (var entry in lostEntries)
        {
            await EvictSingleAsync(ctx, entry, ct).ConfigureAwait(false);
        }

        return renewedCount;
    }

    private async Task<int> ProcessEvictAsync(ISessionContext ctx, List<CachedLockEntry> toEvict, CancellationToken ct)
    {
        var reservationIds = toEvict.Select(e => e.ReservationId).ToArray();
        try
        {
            await _lockStats.ReleaseBatchAsync(ctx, reservationIds, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Batch release failed for entity type {EntityType}, count {Count}",
                _options.EntityType, reservationIds.Length);

            // Rollback State — remove the `Evicting` marker so that the next sync retries the entry.
            foreach (var entry in toEvict)
            {
                lock (entry.Sync)
                {
                    // Only entries still Evicting are restored, and IdleSinceUtc is kept, so the
                    // next sync selects them for eviction again at once.
                    if (entry.State == CachedLockState.Evicting)
                    {
                        entry.State = CachedLockState.Idle;
                    }
                }
            }

            return 0;
        }

        var evictedCount = 0;
        foreach (var entry in toEvict)
        {
            // TryRemove removes by key; evictedCount and the delegate are skipped when the key is
            // no longer present.
            if (_entries.TryRemove((entry.EntityId, entry.Aspect), out var removed))
            {
                Interlocked.Increment(ref _totalEvicted);
                evictedCount++;
                await InvokeEvictAsync(entry, ct);
            }
        }

        return evictedCount;
    }

    private async Task EvictSingleAsync(ISessionContext ctx, CachedLockEntry entry, CancellationToken ct)
    {
        lock (entry.Sync)
        {
            // An entry already Evicting is left to the path that marked it, so it is released and
            // notified only once.
            if (entry.State == CachedLockState.Evicting)
            {
                return;
            }

            entry.State = CachedLockState.Evicting;
        }

        // The removed value must be this same instance; if the key now maps to a different entry,
        // no release or notification happens for this one.
        if (!_entries.TryRemove((entry.EntityId, entry.Aspect), out var removed) || !ReferenceEquals(removed, entry))
        {
            return;
        }

        try
        {
            // Release failures for a lost lock are logged only; the entry is already out of the
            // dictionary, so it is not retried.
            await _lockStats.ReleaseBatchAsync(ctx, new[] {entry.ReservationId}, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Release failed for lost lock {EntityType}/{EntityId}",
                _options.EntityType, entry.EntityId);
        }

        Interlocked.Increment(ref _totalEvicted);
        await InvokeEvictAsync(entry, ct);
    }

    private async Task InvokeEvictAsync(CachedLockEntry entry, CancellationToken ct)
    {
        if (entry.OnEvict is null)
        {
            return;
        }

        try
        {
            // Delegate exceptions are logged and swallowed so one failing consumer does not stop
            // the eviction of the remaining entries.
            await entry.OnEvict(entry.EntityType, entry.EntityId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Eviction delegate failed for {EntityType}/{EntityId}",
                entry.EntityType, entry.EntityId);
        }
    }

    /// <summary>
    /// Responds to a reset of the process registration. The cached reservations belong to the
    /// old registration and cannot be resumed, so all entries are dropped, marked lost, and the
    /// eviction delegates are called. DB locks are not released here.
    /// </summary>
    public async Task ClearOnRegistrationResetAsync(CancellationToken ct)
    {
        var snapshot = _entries.Values.ToList();
        // The snapshot is taken before Clear so every removed entry is still notified; requests
        // arriving after Clear create new entries.
        _entries.Clear();

        foreach (var entry in snapshot)
        {
            lock (entry.Sync)
            {
                entry.Lost = true;
                entry.State = CachedLockState.Evicting;
            }
        }

        _logger.LogWarning(
            "Cleared {Count} entries for entity type {EntityType} on registration reset",
            snapshot.Count, _options.EntityType);

        // Eviction delegates run outside the per-entry locks — consumers may take their own
        // locks inside them.
        foreach (var entry in snapshot)
        {
            await InvokeEvictAsync(entry, ct).ConfigureAwait(false);
        }
    }

    // ===================== Diagnostics =====================

    internal EntityTypeCacheStats GetStats()
    {
        var busy = 0;
        var idle = 0;
        var evicting = 0;
        foreach (var entry in _entries.Values)
        {
            // State is read without entry.Sync, so the counts are a point-in-time approximation
            // while requests or a sync are running.
            switch (entry.State)
            {
                case CachedLockState.Busy:
                    busy++;
                    break;

                case CachedLockState.Idle:
                    idle++;
                    break;
                case CachedLockState.Evicting:
                    evicting++;
                    break;
            }
        }

        return new
            EntityTypeCacheStats
            {
                EntityType = _options.EntityType,
                BusyCount = busy,
                IdleCount = idle,
                EvictingCount = evicting,
                TotalEvicted = Interlocked.Read(ref _totalEvicted),
                TotalAcquired = Interlocked.Read(ref _totalAcquired),
                TotalReactivated = Interlocked.Read(ref _totalReactivated),
                TotalLost = Interlocked.Read(ref _totalLost)
            };
    }

    // ===================== Internal helpers =====================

    private void LogCached(string entityId, string aspect, bool acquire, bool success, string reason)
    {
        var level = success
                        ? LogLevel.Debug
                        : LogLevel.Information;
        if (!_logger.IsEnabled(level))
        {
            return;
        }

        _logger.Log(level,
            "Lock {EntityType}/{EntityId}/{Aspect} {Mode} {Result} from cache: {Reason}",
            _options.EntityType, entityId, aspect,
            acquire
                ? "acquire"
                : "declare",
            success
                ? "granted"
                : "refused",
            reason);
    }
}
