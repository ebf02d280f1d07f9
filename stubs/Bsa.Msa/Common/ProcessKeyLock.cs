// Stand-in for the outside library Bsa.Msa (not served by any package registry): the per-process key lock that
// handlers take around read-compare-write work on one key (ProcessKeyLock.Instance.IsLock and
// `using (new ProcessKeyLockOperation(key))`).

using System.Collections.Concurrent;

namespace Bsa.Msa.Common;

/// <summary>
/// Keys held by running operations of this process. <see cref="IsLock"/> says whether a key is held right now;
/// <see cref="ProcessKeyLockOperation"/> holds a key for its lifetime.
/// </summary>
public sealed class ProcessKeyLock
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);

    private ProcessKeyLock()
    {
    }

    /// <summary>The one lock table of the process.</summary>
    public static ProcessKeyLock Instance { get; } = new();

    /// <summary>Whether an operation holds <paramref name="key"/> now.</summary>
    public bool IsLock(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return _locks.TryGetValue(key, out var semaphore) && semaphore.CurrentCount == 0;
    }

    /// <summary>Takes <paramref name="key"/>, waiting while another operation holds it.</summary>
    internal void Enter(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1)).Wait();
    }

    /// <summary>Gives <paramref name="key"/> back.</summary>
    internal void Exit(string key)
    {
        if (_locks.TryGetValue(key, out var semaphore))
        {
            semaphore.Release();
        }
    }
}

/// <summary>Holds a key of <see cref="ProcessKeyLock.Instance"/> from construction until disposed.</summary>
public sealed class ProcessKeyLockOperation : IDisposable
{
    private string _key;

    public ProcessKeyLockOperation(string key)
    {
        ProcessKeyLock.Instance.Enter(key);
        _key = key;
    }

    public void Dispose()
    {
        var key = Interlocked.Exchange(ref _key, null);
        if (key != null)
        {
            ProcessKeyLock.Instance.Exit(key);
        }
    }
}
