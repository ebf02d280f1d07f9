using System;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Pair-level row inside a batch status; it carries counts, not a list of files.
    /// </summary>
    public sealed class UserDataMigrationSourceStatus
    {
        /// <summary>
        /// Идентификатор первичной задачи пары:
        /// отдельные перенесённые файлы в ответе листа не приходят.
        /// </summary>
        public long TaskId { get; set; }

        public long FromUserId { get; set; }

        public string FromUserName { get; set; }

        /// <summary>
        /// true — исходный профиль удалён; FromUserName при этом остаётся снимком.
        /// </summary>
        public bool FromUserIsDeleted { get; set; }

        public long ToUserId { get; set; }

        public string ToUserName { get; set; }

        public bool ToUserIsDeleted { get; set; }

        public MigrationMode Mode { get; set; }

        public UserTaskStatus Status { get; set; }

        public double Percent { get; set; }

        public long TotalFiles { get; set; }

        public long CompletedFiles { get; set; }

        public long ErrorFiles { get; set; }

        public long TotalBytes { get; set; }

        public long CompletedBytes { get; set; }

        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Только для пары с ошибкой.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Только для пары с ошибкой.
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// true — перенос этой пары откачен. Null — отката нет или перенос ещё выполняется.
        /// Нужен клиенту, чтобы отличать отменённую пару от обычного успеха.
        /// </summary>
        public bool? IsRolledBack { get; set; }
    }
}
