using System.Data;

namespace Storage.Server.Dal.Locks;

/// <summary>
/// A lock taken for the lifetime of a database transaction.
/// </summary>
public interface ITransactionalLockHandle
{
    string ResourceId { get; }

    long Key { get; }

    /// <summary>
    /// False when another transaction holds the lock.
    /// </summary>
    bool IsAcquired { get; }

    IDbTransaction Transaction { get; }
}
