// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Queries), which no registry serves.
// One term of a parsed query: a word pattern or a phrase, in one field or in all ("*").
using System.Text.RegularExpressions;
using Bsa.Search.Core.Entities;

namespace Bsa.Search.Core.Queries;

public sealed class QueryTerm
{
    private readonly Regex[] _patterns;

    /// <param name="field">Field name, or "*" for every field.</param>
    /// <param name="words">Upper-case words; '*' stands for any run of characters and '?' for one.</param>
    /// <param name="isPhrase">Words must follow one another in one field.</param>
    /// <param name="isExcluded">Documents that match the term are left out.</param>
    public QueryTerm(string field, IReadOnlyList<string> words, bool isPhrase, bool isExcluded)
    {
        Field = string.IsNullOrEmpty(field) ? "*" : field;
        Words = words ?? Array.Empty<string>();
        IsPhrase = isPhrase;
        IsExcluded = isExcluded;
        _patterns = Words.Select(ToRegex).ToArray();
    }

    public string Field { get; }

    public IReadOnlyList<string> Words { get; }

    public bool IsPhrase { get; }

    public bool IsExcluded { get; }

    /// <summary>How many times the term occurs in the document (0 when it does not).</summary>
    public int CountMatches(StoredDocument document)
    {
        if (_patterns.Length == 0)
            return 0;
        var count = 0;
        foreach (var words in document.GetWords(Field))
        {
            if (IsPhrase || _patterns.Length > 1)
            {
                for (var start = 0; start + _patterns.Length <= words.Count; start++)
                {
                    var all = true;
                    for (var i = 0; i < _patterns.Length && all; i++)
                        all = _patterns[i] == null ? words[start + i] == Words[i] : _patterns[i].IsMatch(words[start + i]);
                    if (all)
                        count++;
                }
            }
            else
            {
                foreach (var word in words)
                    if (_patterns[0] == null ? word == Words[0] : _patterns[0].IsMatch(word))
                        count++;
            }
        }

        return count;
    }

    private static Regex ToRegex(string word)
    {
        if (word.IndexOfAny(['*', '?']) < 0)
            return null;
        var pattern = "^" + Regex.Escape(word).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.Singleline);
    }
}
