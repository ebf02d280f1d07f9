using System;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Detailed state of one pair; the error fields are filled only when the pair failed.
    /// </summary>
    public sealed class UserDataMigrationPairStatusResponse
    {
        /// <summary>
        /// Идентификатор первичной задачи пары;
        /// <see cref="BatchTaskId"/> отдаётся отдельно как агрегирующий идентификатор.
        /// </summary>
        public long TaskId { get; set; }

        public long BatchTaskId { get; set; }

        public long FromUserId { get; set; }

        public string FromUserName { get; set; }

        public string FromUserEmail { get; set; }

        public bool FromUserIsDeleted { get; set; }

        public long ToUserId { get; set; }

        public string ToUserName { get; set; }

        public string ToUserEmail { get; set; }

        public bool ToUserIsDeleted { get; set; }

        public MigrationMode Mode { get; set; }

        public UserTaskStatus Status { get; set; }

        public double Percent { get; set; }

        public long TotalFiles { get; set; }

        public long CompletedFiles { get; set; }

        public long ErrorFiles { get; set; }

        /// <summary>
        /// CompletedBytes against TotalBytes gives progress, for example 300 of 1200 is 25 percent.
        /// </summary>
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
        /// Null — пара сейчас в работе или отката нет.
        /// </summary>
        public bool? IsRolledBack { get; set; }

        /// <summary>
        /// Только у откаченной пары.
        /// </summary>
        public long RolledBackFiles { get; set; }

        /// <summary>
        /// Возвращённые откатом пары байты.
        /// </summary>
        public long RolledBackBytes { get; set; }
    }
}
