using System;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// One row of migration history, aggregated per pair.
    /// </summary>
    public sealed class UserDataMigrationHistoryItem
    {
        /// <summary>
        /// Идентификатор первичной задачи пары — по нему работают детали и повтор.
        /// </summary>
        public long TaskId { get; set; }

        /// <summary>
        /// Пакет пары — атрибут экспорта; для повтора явно не используется, т.к. операции
        /// работают по TaskId.
        /// </summary>
        public long BatchTaskId { get; set; }

        public long FromUserId { get; set; }

        public string FromUserName { get; set; }

        /// <summary>
        /// Исходный профиль удалён (<see cref="FromUserName"/> — снимок).
        /// </summary>
        public bool FromUserIsDeleted { get; set; }

        public long ToUserId { get; set; }

        public string ToUserName { get; set; }

        /// <summary>
        /// Names stay readable after deletion because they are stored as snapshots.
        /// </summary>
        public bool ToUserIsDeleted { get; set; }

        public MigrationMode Mode { get; set; }

        public long ActorUserId { get; set; }

        public long TotalFiles { get; set; }

        /// <summary>
        /// Размер всех перенесённых файлов (DocumentMetadatas.Size первичных версий), байт.
        /// </summary>
        public long TotalBytes { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        /// <summary>
        /// По парам статус агрегируется: при ошибке возвращается ошибочная пара, иначе —
        /// последняя по EndTime (как в UserTaskStatusResolver).
        /// </summary>
        public UserTaskStatus Status { get; set; }

        /// <summary>
        /// Агрегирован по тому же правилу, что и статус: поле пары или сводка последнего
        /// пакета.
        /// </summary>
        public double Percent { get; set; }
    }
}
