namespace Storage.Server.Dal.Locks
{
    using System.Threading;
    using System.Threading.Tasks;

    using Storage.Server.Dal.Locks.Entities;

    /// <summary>
    /// Репозиторий блокировок сущностей (staff.lock_stat).
    /// </summary>
    public partial interface ILockStatRepository
    {
        /// <summary>
        /// Атомарный захват блокировки сущности.
        /// </summary>
        /// <param name="ctx">Сессия с заполненными ProcessType/ProcessId/ProcessKey текущего процесса.</param>
        /// <param name="request">Параметры захвата.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        Task<LockAcquireResult> TryAcquireAsync(ISessionContext ctx, LockAcquireRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Освобождает блокировку сущности по её токену.
        /// </summary>
        /// <param name="ctx">Сессия.</param>
        /// <param name="request">Параметры освобождения.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        Task<LockReleaseResult> ReleaseAsync(ISessionContext ctx, LockReleaseRequest request, CancellationToken cancellationToken = default);
    }
}
