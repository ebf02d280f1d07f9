/*
 * Lists, for the signed-in user, the federation servers the admin service associates with that
 * user's customer id. The controller only passes the id through and returns the service's result
 * unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Federation;

namespace Storage.Server.Controllers.Controllers;

[Authorize]
[Route("api/v1/Federation")]
public sealed class FederationUserController : BaseController
{
    private readonly IFederationAdminService _service;

    public FederationUserController(IFederationAdminService service)
    {
        _service = service;
    }

    [HttpGet]
    [Route("MyServers")]
    public async Task<IActionResult> GetMyServers(CancellationToken cancellationToken)
    {
        // Without a current user the customer id falls back to 0, and that value is still passed
        // to the service.
        var customerId = CurrentUser?.CustomerId ?? 0;
        var list = await _service.GetUserServersAsync(customerId, cancellationToken).ConfigureAwait(false);
        return Ok(list);
    }
}
