/*
 * Keeps one shared set of named semaphores that cap how many callers may hold each string key at
 * once. Register takes a slot, blocking or failing at once, and Release on the same key frees it.
 */
namespace Storage.Server.Controllers.Extensions;

using System;
using System.Collections.Concurrent;
using System.Threading;

public sealed class ThreadKeyLock
{
    public static ThreadKeyLock Instance { get; } = new ThreadKeyLock();

    readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);

    private ThreadKeyLock()
    {
    }

    public bool Register(string key, int maxCount, bool wait)
    {
        ArgumentNullException.ThrowIfNull( key, nameof(key) );

        // The first Register for a key fixes its capacity, so later maxCount values are ignored.
        // Values below 1 become 1.
        var locker = _locks.GetOrAdd( key, (_) => new SemaphoreSlim( Math.Max( 1, maxCount ), Math.Max( 1, maxCount ) ) );

        if( !wait )
            return locker.Wait( 0 );

        locker.Wait();
        return true;
    }

    public void Release(string key)
    {
        if( key == null || !_locks.TryGetValue(key, out var locker) )
            return;

        try
        {
            // A Release with no held slot would exceed capacity and throw, so that exception is
            // ignored.
            locker.Release();
        }
        catch( SemaphoreFullException )
        {
        }
    }
}
