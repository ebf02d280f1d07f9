// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Queries.Helpers), which no registry serves.
// Parses query text such as: IVAN* PETROV*, "john.doe@mail.ru", Email:ivan*, a OR b, -word.
using System.Text;
using System.Text.RegularExpressions;

namespace Bsa.Search.Core.Queries.Helpers;

public static class SearchQueryParserHelper
{
    private static readonly Regex Word = new(@"[\w\*\?]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex FieldPrefix = new(@"^(?<field>[A-Za-z_][\w\.]*):(?<value>.+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Terms are separated by spaces and must all match; the word OR starts another alternative.
    /// A term is a word (with '*' for any characters and '?' for one), or a quoted phrase whose words
    /// must follow one another. "field:term" searches one field, otherwise defaultField is searched
    /// ("*" for every field). A leading '-' leaves out documents with the term. Matching ignores case.
    /// </summary>
    public static ParsedQuery Parse(string query, string defaultField)
    {
        var groups = new List<IReadOnlyList<QueryTerm>>();
        var current = new List<QueryTerm>();
        foreach (var (token, quoted) in Tokenize(query ?? string.Empty))
        {
            if (!quoted && token == "OR")
            {
                if (current.Count > 0)
                    groups.Add(current);
                current = new List<QueryTerm>();
                continue;
            }

            if (!quoted && token == "AND")
                continue;

            var term = ParseTerm(token, quoted, defaultField);
            if (term != null)
                current.Add(term);
        }

        if (current.Count > 0)
            groups.Add(current);
        return new ParsedQuery(groups);
    }

    private static QueryTerm ParseTerm(string token, bool quoted, string defaultField)
    {
        var excluded = false;
        var field = defaultField;
        var value = token;
        if (quoted)
        {
            // A phrase in quotes is taken as it is, in the default field.
            var phrase = Word.Matches(value).Select(m => m.Value.ToUpperInvariant()).ToList();
            return phrase.Count == 0 ? null : new QueryTerm(field, phrase, true, false);
        }

        if (value.StartsWith('-') || value.StartsWith('+'))
        {
            excluded = value[0] == '-';
            value = value[1..];
        }

        var prefix = FieldPrefix.Match(value);
        if (prefix.Success)
        {
            field = prefix.Groups["field"].Value;
            value = prefix.Groups["value"].Value;
        }

        var isPhrase = false;
        if (value.Length > 1 && value[0] == '"' && value[^1] == '"')
        {
            isPhrase = true;
            value = value[1..^1];
        }

        var words = Word.Matches(value).Select(m => m.Value.ToUpperInvariant()).ToList();
        return words.Count == 0 ? null : new QueryTerm(field, words, isPhrase, excluded);
    }

    /// <summary>Splits on white space outside double quotes; a quoted part is one token.</summary>
    private static IEnumerable<(string Token, bool Quoted)> Tokenize(string query)
    {
        var builder = new StringBuilder();
        var inQuotes = false;
        var quoted = false;
        foreach (var c in query)
        {
            if (c == '"')
            {
                if (inQuotes)
                {
                    inQuotes = false;
                    if (quoted)
                    {
                        // A phrase that opened the token ends here.
                        if (builder.Length > 0)
                            yield return (builder.ToString(), true);
                        builder.Clear();
                        quoted = false;
                    }
                    else
                    {
                        // A quoted value after a prefix such as - or Field: stays part of the token.
                        builder.Append(c);
                    }
                }
                else
                {
                    inQuotes = true;
                    quoted = builder.Length == 0;
                    if (!quoted)
                        builder.Append(c);
                }

                continue;
            }

            if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (builder.Length > 0)
                    yield return (builder.ToString(), false);
                builder.Clear();
                quoted = false;
                continue;
            }

            builder.Append(c);
        }

        if (builder.Length > 0)
            yield return (builder.ToString(), quoted);
    }
}
