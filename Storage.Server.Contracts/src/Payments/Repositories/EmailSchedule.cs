/*
 * Stores a send time for each schedule type; a null Timestamp means no send time is recorded.
 */
using System;

namespace Storage.Server.Contracts.Payments.Repositories
{
    public sealed class EmailSchedule
    {
        public int Id { get; set; }

        public EmailScheduleType Type { get; set; }

        /// <summary>
        /// Последняя отправка письма
        /// </summary>
        public DateTime? Timestamp { get; set; }
    }
}
