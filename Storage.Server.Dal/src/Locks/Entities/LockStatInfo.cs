using System;

namespace Storage.Server.Dal.Locks.Entities
{
    /// <summary>
    /// Информация о состоянии блокировки сущности
    /// </summary>
    public sealed class LockStatInfo
    {
        /// <summary>
        /// Тип сущности (личное пространство/раздел/мероприятие)
        /// </summary>
        public int EntityType { get; set; }

        /// <summary>
        /// Идентификатор сущности
        /// </summary>
        public string EntityId { get; set; }

        /// <summary>
        /// Время последнего обновления сущности
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Минимальный интервал между обновлениями (TimeSpan)
        /// </summary>
        public TimeSpan MinUpdateInterval { get; set; }

        /// <summary>
        /// Время, до которого лейбл заблокирован (NULL - не заблокирован)
        /// </summary>
        public DateTime? LockedUntil { get; set; }

        /// <summary>
        /// Идентификатор резервирования (NULL - не заблокирован)
        /// </summary>
        public Guid? ReservationId { get; set; }

        /// <summary>
        /// Тип процесса, который заблокировал ресурс (NULL - не заблокирован)
        /// </summary>
        public int? LockOwnerType { get; set; }

        /// <summary>
        /// Идентификатор процесса, который заблокировал ресурс (NULL - не заблокирован)
        /// </summary>
        public string LockOwnerId { get; set; }

        /// <summary>
        /// Информация о процессе-владельце захватившем блокировку (NULL - не заблокирован)
        /// </summary>
        public string LockOwnerInfo { get; set; }

        /// <summary>
        /// Время захвата блокировки (NULL - не заблокирован)
        /// </summary>
        public DateTime? LockAcquiredAt { get; set; }

        /// <summary>
        /// Количество попыток захвата лейбла
        /// </summary>
        public int AttemptCount { get; set; }

        /// <summary>
        /// Дата последней попытки захвата лейбла
        /// </summary>
        public DateTime? LastAttempt { get; set; }
    }
}
