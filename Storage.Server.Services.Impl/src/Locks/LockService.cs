/*
 * Coordinates the per-entity-type caches and their background work. GetCache creates a cache and
 * starts its sync loop on the first request for an entity type. The declare and ownership methods
 * delegate to that cache, while time-based locks skip the caches and go straight to the
 * repository. The sync loops and the registration-reset handler share one cancellation source, so
 * DisposeAsync stops them both and waits for every loop.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Locks;
using Storage.Server.Dal.Locks.Entities;
using Storage.Server.Services.Locks;

namespace Storage.Server.Services.Impl.Locks;

/// <summary>
/// Locks of this process held in the LockStat store: one <see cref="EntityTypeCache"/> per entity
/// type answers repeated requests from memory, and a background loop per entity type renews held
/// locks, evicts forgotten ones and reports the count of locks this process holds. A reset of the
/// process registration drops every cached lock.
/// </summary>
public sealed class LockService : ILockService
{
    private readonly ILockStatRepository _lockStats;
    private readonly IProcessRegistryService _processRegistry;
    private readonly ISessionProvider _sessionProvider;
    private readonly ILogger<LockService> _logger;
    /// <summary>
    /// One cache per entity type, keyed by the type number; _syncLoops holds the loop task started
    /// beside each one.
    /// </summary>
    private readonly ConcurrentDictionary<int, EntityTypeCache> _caches = new();
    private readonly ConcurrentDictionary<int, Task> _syncLoops = new();
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// 0 while live, 1 once DisposeAsync has run; set with Interlocked so disposal happens once.
    /// </summary>
    private int _disposed;

    public LockService(
        ILockStatRepository lockStats,
        IProcessRegistryService processRegistry,
        ISessionProvider sessionProvider,
        ILogger<LockService> logger)
    {
        _lockStats = lockStats;
        _processRegistry = processRegistry;
        _sessionProvider = sessionProvider;
        _logger = logger;
        // Subscribed for the service's lifetime and removed in DisposeAsync before the loops are
        // stopped.
        _processRegistry.RegistrationReset += OnRegistrationReset;
    }

    public async Task<LockDeclareResult> TryDeclareAsync(int entityType, string entityId, string aspect, string description,
        Func<int, string, CancellationToken, Task> onEvict, CancellationToken cancellationToken = default)
    {
        // Same cache path as ownership, but with the ownership flag false; success is simply
        // whether the cache returned an entry.
        var entry = await GetCache(entityType)
            .RequestAsync(entityId, aspect, description, false, onEvict, cancellationToken)
            .ConfigureAwait(false);
        return new LockDeclareResult(entry != null);
    }

    public async Task<LockHandle> TryAcquireOwnershipAsync(int entityType, string entityId, string aspect, string description,
        Func<int, string, CancellationToken, Task> onEvict, CancellationToken cancellationToken = default)
    {
        var entry = await GetCache(entityType)
            .RequestAsync(entityId, aspect, description, true, onEvict, cancellationToken)
            .ConfigureAwait(false);
        // A refusal (another owner holds the lock) gives no handle.
        return entry == null ? null : new LockHandle(this, entry);
    }

    public async Task<TimeBasedLockResult> TryAcquireTimeBasedAsync(int entityType, string entityId, string aspect, TimeSpan minInterval,
        string description, CancellationToken cancellationToken = default)
    {
        // Stamps the request with this process's type and id, so the repository decides on its own
        // whether minInterval has passed.
        var request = LockAcquireRequest.TimeBased(entityType, entityId, aspect, minInterval,
            _processRegistry.ProcessType, _processRegistry.ProcessId, description);
        using var ctx = _sessionProvider.Get();
        return await _lockStats.TryAcquireTimeBasedAsync(ctx, request, cancellationToken).ConfigureAwait(false);
    }

    public void Release(CachedLockEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A release for an entity type with no cache does nothing, since nothing could have been
        // handed out for it.
        if (_caches.TryGetValue(entry.EntityType, out var cache))
        {
            cache.Release(entry);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second or concurrent call sees 1 and returns at once, so the token is cancelled and
        // disposed only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _processRegistry.RegistrationReset -= OnRegistrationReset;
        await _stopping.CancelAsync().ConfigureAwait(false);
        try
        {
            // The loops swallow their own cancellation, so this mostly waits for them to exit; a
            // stray OperationCanceledException is ignored as well.
            await Task.WhenAll(_syncLoops.Values).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        _stopping.Dispose();
    }

    private EntityTypeCache GetCache(int entityType)
    {
        // After disposal no new cache or loop may start, because the stopping token would already
        // be cancelled or disposed.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return _caches.GetOrAdd(entityType, type =>
        {
            var cache = new EntityTypeCache(new EntityTypeCacheOptions { EntityType = type }, _lockStats,
                _processRegistry, _logger, _sessionProvider);
            // The loop starts inside the factory, so it is created together with the cache, on the
            // first request for that entity type.
            _syncLoops.TryAdd(type, Task.Run(() => SyncLoopAsync(cache, _stopping.Token)));
            return cache;
        });
    }

    /// <summary>
    /// Syncs one cache every <see cref="EntityTypeCache.SyncInterval"/> until the service is disposed;
    /// a failed tick is logged and the loop goes on.
    /// </summary>
    private async Task SyncLoopAsync(EntityTypeCache cache, CancellationToken ct)
    {
        // PeriodicTimer first ticks after one full SyncInterval, so a new cache is not synced
        // right away.
        using var timer = new PeriodicTimer(cache.SyncInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    await cache.SyncAsync(ct).ConfigureAwait(false);
                    var stats = cache.GetStats();
                    using var ctx = _sessionProvider.Get();
                    // The reported count is busy plus idle locks, for example 3 busy and 2 idle
                    // report 5 for this process and entity type.
                    await _lockStats.UpdateCurrentLockCountAsync(ctx, _processRegistry.ProcessType, _processRegistry.ProcessId,
                        cache.EntityType, stats.BusyCount + stats.IdleCount, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Lock sync for entity type {EntityType} failed", cache.EntityType);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnRegistrationReset()
    {
        // Takes a snapshot so caches added while clearing runs are left alone.
        var caches = _caches.Values.ToList();
        // Clearing runs in the background so the code raising the event is not held up, and each
        // cache is cleared in turn.
        _ = Task.Run(async () =>
        {
            foreach (var cache in caches)
            {
                try
                {
                    await cache.ClearOnRegistrationResetAsync(_stopping.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failure on one entity type is logged and the others are still cleared.
                    _logger.LogError(ex, "Clearing locks of entity type {EntityType} on registration reset failed", cache.EntityType);
                }
            }
        });
    }
}
