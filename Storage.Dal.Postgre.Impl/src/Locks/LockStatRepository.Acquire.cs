using Storage.Server.Dal;
using Storage.Server.Dal.Locks.Entities;

namespace Storage.Dal.Postgre.Impl.Locks;

/// <summary>
/// TryAcquireAsync of ILockStatRepository.cs. Its older body (LockStatRepository.OtherVersion.cs, left out of
/// the build) keys the owner by LockAcquireRequest.ProcessKey; the request of this version carries
/// ProcessId and the lock kind, and TryAcquireOwnershipAsync is its ownership acquire.
/// </summary>
public sealed partial class LockStatRepository
{
    /// <summary>
    /// Acquires an ownership lock; the request must be of kind Ownership.
    /// </summary>
    public Task<LockAcquireResult> TryAcquireAsync(
        ISessionContext ctx,
        LockAcquireRequest request,
        CancellationToken cancellationToken = default)
    {
        return TryAcquireOwnershipAsync(ctx, request, cancellationToken);
    }
}
