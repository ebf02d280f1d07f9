// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): the attributes of
// an entry, one per name (names compared without regard to case, as LDAP does).

using System.Collections;

namespace Novell.Directory.Ldap;

/// <summary>The set of attributes of an LDAP entry, keyed by attribute name regardless of case.</summary>
public class LdapAttributeSet : IEnumerable<LdapAttribute>
{
    private readonly Dictionary<string, LdapAttribute> _attributes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Number of attributes.</summary>
    public int Count => _attributes.Count;

    /// <summary>Adds an attribute; the values of an attribute already in the set with the same name are added to it.</summary>
    public bool Add(LdapAttribute attribute)
    {
        ArgumentNullException.ThrowIfNull(attribute);
        if (_attributes.TryGetValue(attribute.Name, out var existing))
        {
            foreach (var value in attribute.ByteValueArray)
            {
                existing.AddValue(value);
            }
            return false;
        }

        _attributes.Add(attribute.Name, attribute);
        return true;
    }

    /// <summary>The attribute of that name, or null.</summary>
    public LdapAttribute GetAttribute(string attrName)
    {
        return attrName != null && _attributes.TryGetValue(attrName, out var attribute) ? attribute : null;
    }

    /// <summary>Whether an attribute of that name is in the set.</summary>
    public bool ContainsKey(string attrName) => attrName != null && _attributes.ContainsKey(attrName);

    /// <summary>Removes the attribute of that name.</summary>
    public bool Remove(string attrName) => attrName != null && _attributes.Remove(attrName);

    public IEnumerator<LdapAttribute> GetEnumerator() => _attributes.Values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
