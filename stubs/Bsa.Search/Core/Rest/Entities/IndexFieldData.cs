// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest.Entities), which no registry serves.
// One named field of a document sent for indexing.
namespace Bsa.Search.Core.Rest.Entities;

public sealed class IndexFieldData
{
    public string Name { get; set; }

    public string Value { get; set; }
}
