// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Terms.Selectors), which no registry serves.
// Default word selector: runs of letters, digits and '_' become upper-case words.
using System.Text.RegularExpressions;
using Bsa.Search.Core.Common.Interfaces;

namespace Bsa.Search.Core.Terms.Selectors;

public sealed class IndexWordSelector : IWordSelector
{
    private static readonly Regex Word = new(@"\w+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public IReadOnlyList<string> Select(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();
        return Word.Matches(text).Select(m => m.Value.ToUpperInvariant()).ToList();
    }
}
