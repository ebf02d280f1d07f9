/*
 * Holds the result of one lock attempt: the resource id, its hashed key, whether the lock was
 * granted, and the transaction whose end releases it.
 */
using System.Data;
using Storage.Server.Dal.Locks;

namespace Storage.Dal.Postgre.Impl.Locks;

public class TransactionalLockHandle : ITransactionalLockHandle
{
    public TransactionalLockHandle
        (
        string resourceId,
        long key,
        bool isAcquired,
        IDbTransaction transaction)
    {
        ResourceId = resourceId;
        Key = key;
        IsAcquired = isAcquired;
        Transaction = transaction;
    }

    public string ResourceId { get; }
    public long Key { get; }

    public bool IsAcquired { get; }

    public IDbTransaction Transaction { get; }
}
