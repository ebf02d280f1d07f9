namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// BatchTaskId has three meanings: null for root pairs, 0 for every pair, a positive id for one
    /// batch.
    /// </summary>
    public sealed class UserDataMigrationHistoryRequest
    {
        /// <summary>
        /// Фильтр по исходному профилю. null — не фильтруется.
        /// </summary>
        public long? FromUserId { get; set; }

        /// <summary>
        /// Фильтр по целевому профилю. null — не фильтруется.
        /// </summary>
        public long? ToUserId { get; set; }

        /// <summary>
        /// Фильтр по инициатору. null — не фильтруется.
        /// </summary>
        public long? ActorUserId { get; set; }

        /// <summary>
        /// Фильтр по пакету: null — корневые пары, 0 — все пары, > 0 — пары этого пакета.
        /// </summary>
        public long? BatchTaskId { get; set; }

        /// <summary>
        /// Offset and Limit page the result; TotalCount in the response counts all matches.
        /// </summary>
        public int Offset { get; set; }

        public int Limit { get; set; }
    }
}
