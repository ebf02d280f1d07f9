// Stand-in for DevGroup.CardDav (not served by any registry): resolves the CardDAV principal of a request.
using Microsoft.AspNetCore.Http;

namespace DevGroup.CardDav;

/// <summary>
/// Supplies the principal of a request (null when nobody is signed in), or of a user id.
/// </summary>
public interface ICardDavPrincipalProvider
{
    ICardDavPrincipal GetPricipal(HttpRequest request);

    ICardDavPrincipal GetPricipal(string uid);
}
