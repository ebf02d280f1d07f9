// Stand-in for DevGroup.CardDav (not served by any registry): the CardDAV endpoint the application maps with its controllers.
using System.Net;
using DevGroup.CardDav.Implementations;
using DevGroup.CardDav.Implementations.Communication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DevGroup.CardDav.Mvc;

/// <summary>
/// CardDAV server under api/v1/carddav (and /.well-known/carddav). The principal comes from the
/// application's <see cref="ICardDavPrincipalProvider"/>, the books and cards from its <see cref="IAddressBookProvider"/>.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[Route("api/v1/carddav")]
public class CardDavController : ControllerBase
{
    private readonly IAddressBookProvider _addressBookProvider;
    private readonly ICardDavPrincipalProvider _principalProvider;
    private readonly ILogger _logger;

    public CardDavController(IAddressBookProvider addressBookProvider, ICardDavPrincipalProvider principalProvider, ILoggerFactory loggerFactory)
    {
        _addressBookProvider = addressBookProvider;
        _principalProvider = principalProvider;
        _logger = loggerFactory.CreateLogger<CardDavController>();
    }

    [AcceptVerbs("OPTIONS")]
    [Route("")]
    [Route("{*path}")]
    [Route("/.well-known/carddav")]
    public IActionResult Options() => Server().Options();

    [HttpGet]
    [Route("/.well-known/carddav")]
    public IActionResult WellKnownRedirect() => RedirectPermanent(Request.PathBase + "/api/v1/carddav/");

    [AcceptVerbs("PROPFIND")]
    [Route("")]
    [Route("/.well-known/carddav")]
    public IActionResult PropFindRoot() => Run(principal => Server().PropFind(CardDavServer.Collection.Root, Request, principal));

    [AcceptVerbs("PROPFIND")]
    [Route("principal")]
    public IActionResult PropFindPrincipal() => Run(principal => Server().PropFind(CardDavServer.Collection.Principal, Request, principal));

    [AcceptVerbs("PROPFIND")]
    [Route("addressbooks")]
    public IActionResult PropFindHome() => Run(principal => Server().PropFind(CardDavServer.Collection.Home, Request, principal));

    [AcceptVerbs("PROPFIND")]
    [Route("addressbooks/{book}")]
    public IActionResult PropFindBook([FromRoute] string book) => Run(principal => Server().PropFindBook(book, Request, principal));

    [AcceptVerbs("PROPFIND")]
    [Route("addressbooks/{book}/{card}")]
    public IActionResult PropFindCard([FromRoute] string book, [FromRoute] string card) => Run(principal => Server().PropFindCard(book, card, Request, principal));

    [AcceptVerbs("REPORT")]
    [Route("addressbooks/{book}")]
    public IActionResult Report([FromRoute] string book) => Run(principal => Server().Report(book, Request, principal));

    [HttpGet]
    [HttpHead]
    [Route("addressbooks/{book}/{card}")]
    public IActionResult GetCard([FromRoute] string book, [FromRoute] string card) => Run(principal => Server().Get(book, card, principal));

    [HttpPut]
    [Route("addressbooks/{book}/{card}")]
    public IActionResult PutCard([FromRoute] string book, [FromRoute] string card) => Run(principal => Server().Put(book, card, Request, principal));

    [HttpDelete]
    [Route("addressbooks/{book}/{card}")]
    public IActionResult DeleteCard([FromRoute] string book, [FromRoute] string card) => Run(principal => Server().Delete(book, card, principal));

    private CardDavServer Server() =>
        new(_addressBookProvider, HttpContext.RequestServices.GetService<IAddressBookCardWriter>(), _logger);

    /// <summary>Answers 401 with a Basic challenge unless the request is signed in.</summary>
    private IActionResult Run(Func<ICardDavPrincipal, CardDavResult> action)
    {
        var principal = User?.Identity?.IsAuthenticated == true ? _principalProvider.GetPricipal(Request) : null;
        if (principal == null)
        {
            var challenge = CardDavResult.FromStatus(HttpStatusCode.Unauthorized);
            challenge.Headers["WWW-Authenticate"] = "Basic realm=\"CardDAV\", charset=\"UTF-8\"";
            return challenge;
        }

        return action(principal);
    }
}
