// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Client), which no registry serves.
// What a search node reports about itself (SearchService.GetInfo).
namespace Bsa.Search.Core.Client;

public sealed class SearchNodeInfo
{
    public string Node { get; set; }

    public List<SearchIndexInfo> Indexes { get; set; } = new();
}

public sealed class SearchIndexInfo
{
    public string Name { get; set; }

    public int Documents { get; set; }
}
