/*
 * A per-account load row with customer id, unsent and active task counts, and an optional
 * ProcessKey GUID that is null when none is set.
 */
namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailTasksMapItem
    {
        public long UserEmailId { get; set; }
        public long CustomerId { get; set; }
        public int UnsentCount { get; set; }
        public int ActiveTaskCount { get; set; }
        public Guid? ProcessKey { get; set; }
    }
}
