// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Queries), which no registry serves.
// A parsed query: groups joined by OR, each group a set of terms that must all match.
using Bsa.Search.Core.Entities;

namespace Bsa.Search.Core.Queries;

public sealed class ParsedQuery
{
    public ParsedQuery(IReadOnlyList<IReadOnlyList<QueryTerm>> groups)
    {
        Groups = groups ?? Array.Empty<IReadOnlyList<QueryTerm>>();
    }

    /// <summary>Alternatives; a document matches when one group matches.</summary>
    public IReadOnlyList<IReadOnlyList<QueryTerm>> Groups { get; }

    /// <summary>
    /// The score of the document: 0 when it does not match, else the number of term occurrences in
    /// the best matching group. A group matches when every term that is not excluded occurs and no
    /// excluded term does; a group of excluded terms only matches nothing.
    /// </summary>
    public int Score(StoredDocument document)
    {
        var best = 0;
        foreach (var group in Groups)
        {
            var score = 0;
            var required = 0;
            var matched = true;
            foreach (var term in group)
            {
                var count = term.CountMatches(document);
                if (term.IsExcluded)
                {
                    if (count > 0)
                    {
                        matched = false;
                        break;
                    }

                    continue;
                }

                required++;
                if (count == 0)
                {
                    matched = false;
                    break;
                }

                score += count;
            }

            if (matched && required > 0 && score > best)
                best = score;
        }

        return best;
    }
}
