using System;

namespace Storage.Server.Contracts.Payments.Repositories.Entities
{
    /// <summary>
    /// A licence e-mail of the "EmailNotifications" table; Timestamp is the last time it was sent,
    /// null before the first send.
    /// </summary>
    public sealed class LicenseEmailSchedule
    {
        public int Id { get; set; }

        public EmailScheduleType Type { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
