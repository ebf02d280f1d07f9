using System.Collections.Generic;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Pages through migration batches; filters left null or empty match everything.
    /// </summary>
    public sealed class UserDataMigrationBatchesRequest
    {
        /// <summary>
        /// Фильтр по инициатору пакетов. null — не фильтруется.
        /// </summary>
        public long? ActorUserId { get; set; }

        /// <summary>
        /// Фильтр по статусам задач; пусто — без фильтра.
        /// </summary>
        public List<UserTaskStatus> Statuses { get; set; }

        public int Offset { get; set; }
        public int Limit { get; set; }
    }
}
