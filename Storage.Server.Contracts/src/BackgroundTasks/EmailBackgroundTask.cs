/*
 * Holds one queued background task for a user's mailbox: its kind, status, creation and update
 * times, a text payload, a progress checkpoint, the last error and an optional next run time.
 */
using System;

namespace Storage.Server.Contracts.BackgroundTasks
{
    public sealed class EmailBackgroundTask
    {
        public long Id { get; set; }
        public EmailBackgroundTaskType Type { get; set; }
        public BackgroundTaskStatus Status { get; set; }
        public long UserEmailId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public string Payload { get; set; }
        public string Checkpoint { get; set; }
        public string LastError { get; set; }
        public DateTime? NextRunAtUtc { get; set; }
    }
}
