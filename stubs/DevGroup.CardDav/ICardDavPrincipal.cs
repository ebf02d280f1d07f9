// Stand-in for DevGroup.CardDav (not served by any registry): the signed-in owner of CardDAV address books.
namespace DevGroup.CardDav;

/// <summary>
/// The principal a CardDAV request acts for. The application supplies its own implementation
/// through <see cref="ICardDavPrincipalProvider"/>.
/// </summary>
public interface ICardDavPrincipal
{
}
