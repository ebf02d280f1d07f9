// Stand-in for DevGroup.CardDav (not served by any registry): the CARDDAV:filter of an addressbook-query REPORT (RFC 6352 10.5).
using System.Xml.Linq;
using DevGroup.CardDav.Model.VCard;

namespace DevGroup.CardDav.Model.Filter;

/// <summary>
/// A parsed &lt;C:filter test="anyof|allof"&gt; with its prop-filters; an empty filter matches every card.
/// </summary>
public sealed class AddressBookQueryFilter
{
    public bool AllOf { get; set; }

    public List<VCardPropFilter> PropFilters { get; } = new();

    public static AddressBookQueryFilter Parse(XElement? filter)
    {
        var result = new AddressBookQueryFilter();
        if (filter == null)
        {
            return result;
        }

        result.AllOf = string.Equals((string?)filter.Attribute("test"), "allof", StringComparison.OrdinalIgnoreCase);
        result.PropFilters.AddRange(filter.Elements(CardDavNamespaces.CardDav + "prop-filter").Select(VCardPropFilter.Parse));
        return result;
    }

    public bool Matches(VCardDocument card)
    {
        if (PropFilters.Count == 0)
        {
            return true;
        }

        return AllOf ? PropFilters.All(f => f.Matches(card)) : PropFilters.Any(f => f.Matches(card));
    }
}

/// <summary>
/// One &lt;C:prop-filter name="EMAIL"&gt;: is-not-defined, or text-matches (collation i;unicode-casemap by
/// default, match-type equals / contains / starts-with / ends-with, negate-condition).
/// </summary>
public sealed class VCardPropFilter
{
    public string Name { get; set; } = string.Empty;

    public bool IsNotDefined { get; set; }

    public bool AllOf { get; set; }

    public List<(string Text, string MatchType, bool Negate, bool CaseSensitive)> TextMatches { get; } = new();

    public static VCardPropFilter Parse(XElement element)
    {
        var result = new VCardPropFilter
        {
            Name = ((string?)element.Attribute("name") ?? string.Empty).ToUpperInvariant(),
            IsNotDefined = element.Element(CardDavNamespaces.CardDav + "is-not-defined") != null,
            AllOf = string.Equals((string?)element.Attribute("test"), "allof", StringComparison.OrdinalIgnoreCase),
        };

        foreach (var match in element.Elements(CardDavNamespaces.CardDav + "text-match"))
        {
            result.TextMatches.Add((
                match.Value,
                ((string?)match.Attribute("match-type") ?? "contains").ToLowerInvariant(),
                string.Equals((string?)match.Attribute("negate-condition"), "yes", StringComparison.OrdinalIgnoreCase),
                string.Equals((string?)match.Attribute("collation"), "i;octet", StringComparison.OrdinalIgnoreCase)));
        }

        return result;
    }

    public bool Matches(VCardDocument card)
    {
        var values = ValuesOf(card).Where(v => !string.IsNullOrEmpty(v)).ToList();
        if (IsNotDefined)
        {
            return values.Count == 0;
        }

        if (TextMatches.Count == 0)
        {
            return values.Count > 0;
        }

        bool Test((string Text, string MatchType, bool Negate, bool CaseSensitive) match)
        {
            var comparison = match.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var hit = values.Any(v => match.MatchType switch
            {
                "equals" => string.Equals(v, match.Text, comparison),
                "starts-with" => v.StartsWith(match.Text, comparison),
                "ends-with" => v.EndsWith(match.Text, comparison),
                _ => v.Contains(match.Text, comparison),
            });
            return match.Negate ? !hit : hit;
        }

        return AllOf ? TextMatches.All(Test) : TextMatches.Any(Test);
    }

    private IEnumerable<string?> ValuesOf(VCardDocument card) => Name switch
    {
        "FN" => new[] { card.DisplayName },
        "N" => new[] { card.FamilyName, card.GivenName, card.AdditionalNames },
        "EMAIL" => card.Emails.Select(e => e.Address),
        "TEL" => card.Phones.Select(p => p.Number),
        "ORG" => new[] { card.Organization, card.Department },
        "TITLE" => new[] { card.Title },
        "ROLE" => new[] { card.Role },
        "NICKNAME" => new[] { card.Nickname },
        "NOTE" => new[] { card.Note },
        "UID" => new[] { card.Uid },
        "ADR" => card.Addresses.Select(a => a.ToString()),
        "URL" => card.Urls,
        _ => card.Properties.Where(p => p.Name == Name).Select(p => p.Text),
    };
}
