// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Common.Interfaces), which no registry serves.
// Splits text into the words an index keeps.
namespace Bsa.Search.Core.Common.Interfaces;

public interface IWordSelector
{
    /// <summary>The words of the text in order, normalised for matching.</summary>
    IReadOnlyList<string> Select(string text);
}
