// Stand-in for DevGroup.CardDav (not served by any registry): a page of cards.
using DevGroup.CardDav.Entities;

namespace DevGroup.CardDav.Models;

/// <summary>
/// The cards of one page and the sync token that points past them ("ticks:contactId:nextOffset").
/// </summary>
public class AddressBookCardResponse
{
    public List<ICard> Items { get; set; } = new();

    public string SyncToken { get; set; }
}
