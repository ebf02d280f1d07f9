// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest), which no registry serves.
// Settings of a search service: the address of the node.
namespace Bsa.Search.Core.Rest;

public interface ISearchServiceSettings
{
    /// <summary>Address of the search node; the in-process stand-in uses it as the node's name.</summary>
    string ApiUrl { get; }
}
