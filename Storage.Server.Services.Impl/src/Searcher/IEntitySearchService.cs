/*
 * Both methods take a SearchRequest: one returns an array of counters, the other a single
 * response.
 */
namespace Storage.Server.Services.Impl.Searcher
{
    public interface IEntitySearchService
    {
        SearchCountResponse[] GetCounters(SearchRequest request);

        SearchResponse Search(SearchRequest request);
    }
}
