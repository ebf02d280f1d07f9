// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): the results of a
// search, read one at a time. Referrals and the final error of the search come out of Next() as exceptions, in
// the order the server sent them, as the library does.

using System.Collections;

namespace Novell.Directory.Ldap;

/// <summary>Results of an LDAP search.</summary>
public interface ILdapSearchResults : IEnumerable<LdapEntry>
{
    /// <summary>Number of entries, referrals and errors not read yet.</summary>
    int Count { get; }

    /// <summary>Controls the server returned with the search result.</summary>
    LdapControl[] ResponseControls { get; }

    /// <summary>Whether <see cref="Next"/> has an entry to return or an error to throw.</summary>
    bool HasMore();

    /// <summary>The next entry; throws <see cref="LdapReferralException"/> for a referral and <see cref="LdapException"/> when the search failed.</summary>
    LdapEntry Next();
}

/// <summary>Results of an LDAP search.</summary>
public class LdapSearchResults : ILdapSearchResults
{
    private readonly Queue<object> _items;

    internal LdapSearchResults(IEnumerable<object> items, LdapControl[] responseControls)
    {
        _items = new Queue<object>(items);
        ResponseControls = responseControls ?? Array.Empty<LdapControl>();
    }

    public int Count => _items.Count;

    public LdapControl[] ResponseControls { get; }

    public bool HasMore() => _items.Count > 0;

    public LdapEntry Next()
    {
        if (_items.Count == 0)
        {
            throw new InvalidOperationException("No more search results");
        }

        switch (_items.Dequeue())
        {
            case LdapEntry entry:
                return entry;
            case LdapException exception:
                throw exception;
            default:
                throw new InvalidOperationException("Unknown search result item");
        }
    }

    public IEnumerator<LdapEntry> GetEnumerator()
    {
        while (HasMore())
        {
            yield return Next();
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
