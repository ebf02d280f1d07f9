// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): an LDAP entry, its
// distinguished name and attributes.

namespace Novell.Directory.Ldap;

/// <summary>An entry of the directory.</summary>
public class LdapEntry
{
    private readonly LdapAttributeSet _attributes;

    public LdapEntry()
        : this(null, null)
    {
    }

    public LdapEntry(string dn)
        : this(dn, null)
    {
    }

    public LdapEntry(string dn, LdapAttributeSet attrs)
    {
        Dn = dn ?? string.Empty;
        _attributes = attrs ?? new LdapAttributeSet();
    }

    /// <summary>Distinguished name of the entry.</summary>
    public string Dn { get; }

    /// <summary>All attributes of the entry.</summary>
    public LdapAttributeSet GetAttributeSet() => _attributes;

    /// <summary>The attribute of that name, or null.</summary>
    public LdapAttribute GetAttribute(string attrName) => _attributes.GetAttribute(attrName);

    /// <summary>Reads an entry of a search response.</summary>
    internal static LdapEntry FromSearchResultEntry(System.DirectoryServices.Protocols.SearchResultEntry entry)
    {
        var attributes = new LdapAttributeSet();
        foreach (System.DirectoryServices.Protocols.DirectoryAttribute attribute in entry.Attributes.Values)
        {
            attributes.Add(LdapAttribute.FromDirectoryAttribute(attribute));
        }
        return new LdapEntry(entry.DistinguishedName, attributes);
    }
}
