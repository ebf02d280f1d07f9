// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Documents), which no registry serves.
// One named text field of a document given to the in-memory index.
namespace Bsa.Search.Core.Documents;

public sealed class IndexField
{
    public IndexField(string name, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        Name = name;
        Value = value ?? string.Empty;
    }

    public string Name { get; }

    public string Value { get; }
}
