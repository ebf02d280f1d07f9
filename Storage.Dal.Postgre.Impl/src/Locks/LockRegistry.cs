/*
 * Takes PostgreSQL transaction-scoped advisory locks on string resource ids, hashing each id to a
 * 64-bit key. How long TryAcquireTransactionalLockAsync waits depends on the timeout: not at all,
 * without limit, or up to a transaction-local lock_timeout. The lock ends with the caller's
 * transaction, which must be open and have a connection. The returned handle only records the
 * outcome.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Locks;

namespace Storage.Dal.Postgre.Impl.Locks;
public sealed class LockRegistry : RepositoryBase, ILockRegistry
{
    /// <summary>
    /// Used when no timeout is passed; fixed at 30 seconds.
    /// </summary>
    private readonly TimeSpan _defaultTimeout;
    private readonly ILogger<LockRegistry> _logger;

    public LockRegistry(IConnectionProvider connectionProvider, ILogger<LockRegistry> logger) : base(connectionProvider
    , ConstsRepositories.StorageServerConnection)
    {
        _logger = logger;

        //Set default timeouts for locks
        _defaultTimeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Lock failures never throw here: any database error is logged and a handle with IsAcquired
    /// false is returned, so callers must check that flag; only the argument checks throw.
    /// </summary>
    public async Task<ITransactionalLockHandle> TryAcquireTransactionalLockAsync(string resourceId, IDbTransaction transaction, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(resourceId, nameof(resourceId));
        ArgumentNullException.ThrowIfNull(transaction, nameof(transaction));
        ArgumentNullException.ThrowIfNull(transaction.Connection, nameof(transaction.Connection));

        // Equal ids always give the same key, but distinct ids can collide and then contend for
        // one lock.
        long key = GetLockKeyFnv(resource: resourceId);
        bool acquired = false;

        try
        {
            TimeSpan usedTimeout = timeout ?? _defaultTimeout;

            // Zero means no wait: pg_try_advisory_xact_lock returns false at once if the key is
            // already held.
            if (usedTimeout == TimeSpan.Zero)
            {
                // Попытка получит лок без ожидания

                acquired = await transaction
                    .Connection
                    .ExecuteScalarAsync<bool>
                        (
                        "SELECT pg_try_advisory_xact_lock(:key);",
                        new { key },
                        transaction)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
            else if (timeout == Timeout.InfiniteTimeSpan)
            {
                //Sync loc forecer.
                await transaction
                    .Connection
                    .ExecuteAsync
                    (
                    "SELECT pg_advisory_xact_lock(:key);",
                    new { key },
                    transaction
                    ).ConfigureAwait(continueOnCapturedContext: false);

                acquired = true;

            }
            else
            {
                // Whole milliseconds are sent as text, e.g. 2.5 s becomes "2500". The third
                // set_config argument true limits the setting to this transaction, and a wait
                // longer than it raises an error that the catch turns into a failed handle.
                await transaction
                    .Connection
                    .ExecuteAsync
                        (
                        "SELECT set_config('lock_timeout', :usedTimeout, true); SELECT pg_advisory_xact_lock(:key);",
                        new { usedTimeout = ((long)usedTimeout.TotalMilliseconds).ToString(), key },
                        transaction
                        )
                    .ConfigureAwait(continueOnCapturedContext: false);

                // SELECT pg_advisory_xact_lock() — если не получил, бросит исключение по lock_timeout

                acquired = true;
            }


        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acquire lock");
        }

        return new TransactionalLockHandle
        (
            resourceId: resourceId,
            key: key,
            isAcquired: acquired,
            transaction: transaction
        );
    }

    internal void ReleaseShortLock(TransactionalLockHandle transactionalLockHandle)
    {
    }

    /// <summary>
    /// FNV-1a over UTF-16 chars: each char is XORed in, then the hash is multiplied by the prime;
    /// the cast keeps all 64 bits as the signed key the lock functions take.
    /// </summary>
    private static long GetLockKeyFnv(string resource)
    {
        // simple FNV-1a 64-bit like hash (no allocations)
        ulong hash = 14695981039346656037UL;
        foreach (char c in resource)
        {
            hash ^= c;
            hash *= 1099511628211UL;
        }
        return (long)hash;
    }
}
