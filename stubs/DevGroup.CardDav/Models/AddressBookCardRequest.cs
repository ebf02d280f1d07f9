// Stand-in for DevGroup.CardDav (not served by any registry): a page request for the cards of one address book.
namespace DevGroup.CardDav.Models;

/// <summary>
/// Etag, when set, asks only for cards changed at or after that mark (ticks); Offset/Count page the list.
/// </summary>
public class AddressBookCardRequest
{
    public IAddressBook AddressBook { get; set; }

    public long? Etag { get; set; }

    public int? Offset { get; set; }

    public int? Count { get; set; }
}
