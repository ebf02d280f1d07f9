/*
 * Exposes the email service's canonical names for one message through GET, POST and DELETE on a
 * single route, passing each request through unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Storage.Server.Controllers.Common;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Services.Emails;

namespace Storage.Server.Controllers.Controllers.Emails;

[Authorize]
[Route("api/v1/[controller]")]
public class EmailCanonicalNameController : BaseController
{
    private readonly IEmailCanonicalNameService _emailCanonicalNameService;

    public EmailCanonicalNameController(IEmailCanonicalNameService emailCanonicalNameService)
    {
        _emailCanonicalNameService = emailCanonicalNameService;
    }

    [HttpGet]
    public IActionResult GetCanonicalNames([FromQuery] long emailId)
    {
        // emailId comes from the query string, and the service result is returned as is.
        return Ok(_emailCanonicalNameService.GetNames(emailId));
    }

    [HttpPost]
    public IActionResult AddCanonicalName([FromBody] Storage.Server.Services.Emails.Entities.EditCanonicalNameRequest request)
    {
        _emailCanonicalNameService.AddName(request);
        return Ok();
    }

    [HttpDelete]
    public IActionResult DeleteCanonicalName([FromBody] Storage.Server.Services.Emails.Entities.EditCanonicalNameRequest request)
    {
        _emailCanonicalNameService.DeleteName(request);
        return Ok();
    }
}
