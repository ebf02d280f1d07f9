/*
 * One page of items with an optional offset; TotalCount is set separately from Items.
 */
namespace Storage.Server.Dal.Entities;

public sealed class PagingResult<TValue>
{
    public ICollection<TValue>? Items { get; set; }

    public int? Offset { get; set; }

    public long TotalCount { get; set; }
}
