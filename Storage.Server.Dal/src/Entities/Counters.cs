/*
 * UnreadCount is derived, not stored: TotalCount 10 and ReadCount 4 give 6.
 */
namespace Storage.Server.Dal.Entities;

public class Counters
{
    public long Id { get; set; }

    public long TotalCount { get; set; }

    public virtual long UnreadCount => TotalCount - ReadCount;

    public long ReadCount { get; set; }
}
