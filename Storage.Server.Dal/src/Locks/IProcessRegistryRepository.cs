namespace Storage.Server.Dal.Locks
{
    using System;
    using System.Threading.Tasks;

    using Storage.Server.Contracts.Locks;
    using Storage.Server.Dal.Locks.Entities;

    /// <summary>
    /// Поддерживает таблицу staff.proc_registry
    /// </summary>
    public interface IProcessRegistryRepository
    {
        /// <summary>
        /// Добавляет запись о новом процессе.
        /// </summary>
        void Add(ProcessInfo processInfo, ISessionContext sessionContext);

        /// <summary>
        /// Обновляет heartbeat текущего процесса.
        /// </summary>
        Task<bool> HeartbeatAsync(ProcessInfo processInfo, ISessionContext sessionContext);

        /// <summary>
        /// Проверяет heartbeat процессов.
        /// </summary>
        Task CheckHeartbeatAsync(ISessionContext sessionContext);

        /// <summary>
        /// Деактивирует неактивные процессы.
        /// </summary>
        Task CleanupAsync(ISessionContext sessionContext);

        /// <summary>
        /// Проверяет, жив ли координатор, и освобождает его блокировки, если он не жив.
        /// </summary>
        /// <param name="heartbeatTimeout">Таймаут heartbeat координатора.</param>
        /// <param name="sessionContext">Сессия с заполненными ProcessType/ProcessId/ProcessKey.</param>
        Task<CoordinatorCheckResult> CheckCoordinatorAsync(TimeSpan heartbeatTimeout, ISessionContext sessionContext);

        /// <summary>
        /// Сбрасывает координатора и пытается назначить нового.
        /// </summary>
        /// <param name="heartbeatTimeout">Таймаут heartbeat.</param>
        /// <param name="sessionContext">Сессия с заполненными ProcessType/ProcessId/ProcessKey.</param>
        Task<CoordinatorCheckResult> ResetAndTryElectAsync(TimeSpan heartbeatTimeout, ISessionContext sessionContext);
    }
}
