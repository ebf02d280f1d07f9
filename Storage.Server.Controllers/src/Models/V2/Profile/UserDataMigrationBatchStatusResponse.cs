using System;
using System.Collections.Generic;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Batch summary; Percent is weighted by bytes, so one large pair moves it more than many small
    /// ones.
    /// </summary>
    public sealed class UserDataMigrationBatchStatusResponse
    {
        public long BatchTaskId { get; set; }

        /// <summary>
        /// UTC — момент принятия пакета.
        /// </summary>
        public DateTime StartTime { get; set; }

        public UserTaskStatus Status { get; set; }

        /// <summary>
        /// Общий процент выполнения первичных задач по всем парам, усреднён по байтам.
        /// </summary>
        public double Percent { get; set; }

        /// <summary>
        /// Суммарный размер файлов по всем парам.
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// Размер файлов по парам, по которым рассчитан <see cref="Percent"/>.
        /// </summary>
        public long CompletedBytes { get; set; }
        public List<UserDataMigrationSourceStatus> Sources { get; set; }
    }
}
