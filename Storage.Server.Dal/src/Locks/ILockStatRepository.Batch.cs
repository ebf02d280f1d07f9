namespace Storage.Server.Dal.Locks
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using Storage.Server.Contracts.Locks;
    using Storage.Server.Dal.Locks.Entities;

    /// <summary>
    /// The lock members that the PostgreSQL repository (LockStatRepository.cs) implements and the
    /// entity type cache calls: ownership and time-based locks, batch renew and release.
    /// </summary>
    public partial interface ILockStatRepository
    {
        /// <summary>
        /// Takes the ownership lock of the entity unless another live process holds it or it is
        /// not this process's turn.
        /// </summary>
        Task<LockAcquireResult> TryAcquireOwnershipAsync(ISessionContext ctx, LockAcquireRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the time-based lock when its minimal interval since the last run has passed.
        /// </summary>
        Task<TimeBasedLockResult> TryAcquireTimeBasedAsync(ISessionContext ctx, LockAcquireRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Extends the locks held under the reservations; returns the new expiry of each renewed one.
        /// </summary>
        Task<IReadOnlyDictionary<Guid, DateTime>> RenewBatchAsync(ISessionContext ctx, Guid[] reservationIds, TimeSpan lockDuration, CancellationToken cancellationToken = default);

        Task ReleaseBatchAsync(ISessionContext ctx, Guid[] reservationIds, CancellationToken cancellationToken = default);

        /// <summary>
        /// Records how many locks of the entity type the process currently holds.
        /// </summary>
        Task UpdateCurrentLockCountAsync(ISessionContext ctx, ProcessType processType, Guid processId, int entityType, int currentCount, CancellationToken cancellationToken = default);
    }
}
