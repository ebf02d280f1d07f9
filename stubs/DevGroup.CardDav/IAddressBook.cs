// Stand-in for DevGroup.CardDav (not served by any registry): an address book as the CardDAV server exposes it.
namespace DevGroup.CardDav;

/// <summary>
/// An address book collection. Id and Prefix together form the collection key in URLs ("12", "g-5").
/// </summary>
public interface IAddressBook
{
    long Id { get; }

    string Name { get; }

    string? Color { get; }

    /// <summary>Collection change marker (getctag); may be null.</summary>
    string CTag { get; }

    string ETag { get; }

    /// <summary>Set for pseudo books (for example groups, "g-"); empty for real books.</summary>
    string? Prefix { get; }
}
