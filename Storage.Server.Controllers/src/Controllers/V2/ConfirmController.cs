using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Services;

namespace Storage.Server.Controllers.Controllers.V2;

/// <summary>
/// The confirmation links sent by mail: the password reset link of <see cref="IChatUserManager.ResetPassword"/>.
/// </summary>
[Route("api/v2/[controller]")]
public class ConfirmController : BaseControllerV2
{
    private readonly IChatUserManager _userManager;

    public ConfirmController(IChatUserManager userManager)
    {
        _userManager = userManager;
    }

    /// <summary>
    /// Opened from the mail, signed out: sets the password that the link's code carries and answers the result text.
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    [Route("Password")]
    public IActionResult Password([FromQuery] string code) => Ok(_userManager.ConfirmPassword(code));
}
