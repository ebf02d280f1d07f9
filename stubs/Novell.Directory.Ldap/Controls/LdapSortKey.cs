// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): one key of a
// server-side sort (RFC 2891).

namespace Novell.Directory.Ldap.Controls;

/// <summary>Attribute, direction and matching rule of a server-side sort.</summary>
public class LdapSortKey
{
    /// <summary>
    /// Reads a key given as "[-]attributeName[:matchingRuleOID]"; a leading "-" sorts in reverse.
    /// </summary>
    public LdapSortKey(string keyDescription)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyDescription);
        string description = keyDescription.Trim();
        if (description.StartsWith('-'))
        {
            Reverse = true;
            description = description[1..];
        }

        int colon = description.IndexOf(':');
        if (colon >= 0)
        {
            MatchRule = description[(colon + 1)..];
            description = description[..colon];
        }

        Key = description;
    }

    public LdapSortKey(string key, bool reverse)
        : this(key, reverse, null)
    {
    }

    public LdapSortKey(string key, bool reverse, string matchRule)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        Key = key;
        Reverse = reverse;
        MatchRule = matchRule;
    }

    /// <summary>Attribute sorted on.</summary>
    public string Key { get; }

    /// <summary>Whether the order is descending.</summary>
    public bool Reverse { get; }

    /// <summary>Matching rule OID, or null for the attribute's ordering rule.</summary>
    public string MatchRule { get; }
}
