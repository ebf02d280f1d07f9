using System;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Locks.Entities;

namespace Storage.Server.Services.Locks;

/// <summary>
/// Distributed locks granted by a coordinator; disposing asynchronously releases what is held.
/// </summary>
public interface ILockService : IAsyncDisposable
{
    /// <summary>Запрашивает авторитетный lock у coordinator. null — слой не инициализирован или coordinator не подключился.</summary>
    Task<LockDeclareResult> TryDeclareAsync(int entityType, string entityId, string aspect, string description, Func<int, string, CancellationToken, Task> onEvict, CancellationToken cancellationToken = default);

    /// <summary>Запрашивает монопольное владение. null — coordinator недоступен.</summary>
    Task<LockHandle> TryAcquireOwnershipAsync(int entityType, string entityId, string aspect, string description, Func<int, string, CancellationToken, Task> onEvict, CancellationToken cancellationToken = default);

    /// <summary>Claims a time-based resource with a minimum interval between acquisitions.</summary>
    Task<TimeBasedLockResult> TryAcquireTimeBasedAsync(int entityType, string entityId, string aspect, TimeSpan minInterval, string description, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives back a cached entry obtained from this service.
    /// </summary>
    void Release(CachedLockEntry entry);
}
