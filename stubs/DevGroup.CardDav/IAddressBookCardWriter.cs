// Stand-in for DevGroup.CardDav (not served by any registry): optional write side of the CardDAV server.
using DevGroup.CardDav.Model.VCard;

namespace DevGroup.CardDav;

/// <summary>
/// Optional write side. When the container holds an implementation, PUT and DELETE of cards are
/// passed to it; without one the address books are read-only and PUT/DELETE answer 403.
/// </summary>
public interface IAddressBookCardWriter
{
    /// <summary>Stores the card under the given resource name and returns the uid it is now listed under.</summary>
    string SaveCard(IAddressBook addressBook, string uid, VCardDocument card, ICardDavPrincipal principal);

    /// <summary>Removes the card; false when it was not found.</summary>
    bool DeleteCard(IAddressBook addressBook, string uid, ICardDavPrincipal principal);
}
