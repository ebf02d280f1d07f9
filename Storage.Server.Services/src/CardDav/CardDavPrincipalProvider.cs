/*
 * Builds CardDAV principals either from the user already attached to the current request or by
 * loading a user through the user service from a numeric id.
 */
using Microsoft.AspNetCore.Http;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.CardDav;

public sealed class CardDavPrincipalProvider : DevGroup.CardDav.ICardDavPrincipalProvider {
    private readonly IUserService _userService;
    public CardDavPrincipalProvider(IUserService userService) {
        _userService = userService;
    }

    public DevGroup.CardDav.ICardDavPrincipal GetPricipal(HttpRequest request) {
        ArgumentNullException.ThrowIfNull(request);
        // The user is read from HttpContext.Items under "User"; if none is stored there, the
        // as-cast gives null and that null reaches CardDavPrincipal.
        return new CardDavPrincipal((request.HttpContext.Items["User"] as Contracts.Models.User)!);
    }

    public DevGroup.CardDav.ICardDavPrincipal GetPricipal(string uid) {
        // long.Parse throws on a non-numeric or out-of-range uid, so such ids fail here before the
        // user service is called.
        var userId = long.Parse(uid);
        return new CardDavPrincipal(_userService.Get(userId, true));
    }
}
