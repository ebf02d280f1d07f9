namespace Storage.Server.Dal.Locks
{
    /// <summary>
    /// Запись таблицы staff.lock_stat, возвращаемая при чтении записи(ей) блокировки.
    /// </summary>
    public class LockStatRecord
    {
        /// <summary>
        /// Тип сущности блокировки (int, личное пространство / раздел / мероприятие).
        /// </summary>
        public int EntityType { get; set; }

        /// <summary>
        /// Идентификатор сущности блокировки (string).
        /// </summary>
        public string EntityId { get; set; } = null!;

        /// <summary>
        /// Время, до которого лейбл удерживается (NULL - не заблокирован).
        /// </summary>
        public DateTime? LockedUntil { get; set; }

        /// <summary>
        /// Идентификатор резервирования (NULL - не заблокирован). Токен процесса,
        /// удерживающего сущность, для последующего освобождения.
        /// </summary>
        public Guid? ReservationId { get; set; }

        /// <summary>
        /// Тип процесса-владельца блокировки (NULL - не заблокирован).
        /// </summary>
        public int? LockOwnerType { get; set; }

        /// <summary>
        /// Идентификатор процесса-владельца блокировки.
        /// </summary>
        public string? LockOwnerId { get; set; }

        /// <summary>
        /// Время захвата блокировки (NULL - не заблокирован).
        /// </summary>
        public DateTime? LockAcquiredAt { get; set; }

        /// <summary>
        /// Признак, жив ли процесс-владелец блокировки.
        /// </summary>
        public bool IsOwnerAlive { get; set; }
    }
}
