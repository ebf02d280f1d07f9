// Stand-in for DevGroup.CardDav (not served by any registry): the application's address books behind the CardDAV server.
using DevGroup.CardDav.Entities;
using DevGroup.CardDav.Models;

namespace DevGroup.CardDav;

/// <summary>
/// Read side of the CardDAV server: lists address books, pages their cards and renders a card as vCard text.
/// </summary>
public interface IAddressBookProvider
{
    List<IAddressBook> GetAddressBooks(ICardDavPrincipal principal);

    AddressBookCardResponse GetCards(AddressBookCardRequest request);

    string GetCardData(ICard card);
}
