/*
 * Stores a search query text with its hash and a count for a customer.
 */
namespace Storage.Server.Dal.SearchQueryStatistics;

public sealed class SearchQueryStatistic
{
    public long Id { get; set; }

    public string Query { get; set; }

    public string Hash { get; set; }

    public long CustomerId { get; set; }

    public long Count { get; set; }
}
