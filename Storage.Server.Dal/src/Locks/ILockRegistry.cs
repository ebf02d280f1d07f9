using System;
using System.Data;
using System.Threading.Tasks;

namespace Storage.Server.Dal.Locks;

/// <summary>
/// Locks held by database transactions.
/// </summary>
public interface ILockRegistry
{
    /// <summary>
    /// Tries to lock the resource within the transaction, waiting at most timeout.
    /// </summary>
    Task<ITransactionalLockHandle> TryAcquireTransactionalLockAsync(string resourceId, IDbTransaction transaction, TimeSpan? timeout = null);
}
