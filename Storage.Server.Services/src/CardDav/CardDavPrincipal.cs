using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.CardDav;

/// <summary>
/// The CardDAV principal of a request: the signed-in storage user whose address books are served.
/// </summary>
public sealed class CardDavPrincipal : DevGroup.CardDav.ICardDavPrincipal {
    public CardDavPrincipal(User user) {
        User = user;
    }

    public User User { get; }
}
