using System.Threading;

namespace Storage.Server.Services.Locks;

/// <summary>
/// Ownership of one lock granted by <see cref="ILockService.TryAcquireOwnershipAsync"/>.
/// <see cref="Release"/> gives the lock back to the service; only the first call does so.
/// </summary>
public sealed class LockHandle
{
    private readonly ILockService _lockService;
    private int _released;

    public LockHandle(ILockService lockService, CachedLockEntry entry)
    {
        _lockService = lockService ?? throw new ArgumentNullException(nameof(lockService));
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }

    /// <summary>The cached lock this handle holds.</summary>
    public CachedLockEntry Entry { get; }

    /// <summary>Gives the lock back to the service; later calls do nothing.</summary>
    public void Release()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            _lockService.Release(Entry);
        }
    }
}
