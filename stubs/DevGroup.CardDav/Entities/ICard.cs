// Stand-in for DevGroup.CardDav (not served by any registry): one card of an address book.
namespace DevGroup.CardDav.Entities;

/// <summary>
/// A card as listed by <see cref="IAddressBookProvider.GetCards"/>: its resource uid, its ETag and the
/// application's own object in Tag.
/// </summary>
public interface ICard
{
    string Uid { get; }

    string ETag { get; }

    object Tag { get; }
}
