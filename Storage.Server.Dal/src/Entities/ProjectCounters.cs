/*
 * UnreadCount here ignores TotalCount: PerformerCount 5 minus ReadCount 2 gives 3.
 */
namespace Storage.Server.Dal.Entities;

public sealed class ProjectCounters : Counters
{
    public override long UnreadCount => PerformerCount - ReadCount;

    public long PerformerCount { get; set; }
}
