/*
 * Exposes local-account authentication under api/v2/Auth as thin actions. Each route forwards its
 * bound arguments to the local authentication service proxy and returns that service's result
 * unchanged, so status codes, validation and messages all come from the service. Actions marked
 * [Authorize] also pass CurrentUser, so the service knows the signed-in caller. The remaining
 * routes carry no check at this level and are reachable without sign-in.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Controllers.Models.Auth;
using Storage.Server.Controllers.Models.V2.Authentication;
using Storage.Server.Controllers.Models.V2.ChatEncryption;
using Storage.Server.Controllers.Services;

namespace Storage.Server.Controllers.Controllers.V2;

/// <summary>
/// Sign-in, registration, code and password operations of local accounts, each handed on to the sign-in service.
/// </summary>
[Route("api/v2/[controller]")]
public class AuthController : BaseControllerV2
{
    /// <summary>
    /// The only dependency; every action delegates to it.
    /// </summary>
    private readonly ILocalAuthenticationServiceProxy _auth;

    public AuthController(ILocalAuthenticationServiceProxy auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Open route with no arguments; the whole answer is built by the service.
    /// </summary>
    [HttpGet]
    [Route("HowMany")]
    public IActionResult HowMany() => _auth.HowMany();

    /// <summary>
    /// Open: the service itself answers a caller whom Kerberos has not signed in with the Negotiate challenge.
    /// </summary>
    [HttpGet]
    [Route("LoginKerberos")]
    public object LoginKerberos() => _auth.LoginKerberos(CurrentUser);

    /// <summary>
    /// Open route; the bound credentials go to the service unchanged.
    /// </summary>
    [HttpPost]
    [Route("Login")]
    public IActionResult Login([FromBody] LoginRequest loginCredentials) => _auth.Login(loginCredentials);

    [HttpPost]
    [Route("EmailActivation")]
    public IActionResult EmailActivation([FromBody] UsersRequest request) => _auth.EmailActivation(request);

    [HttpPost]
    [Route("SendCode")]
    public IActionResult SendCode([FromBody] SendCodeRequest request) => _auth.SendCode(request);

    [HttpPost]
    [Route("CheckCode")]
    public IActionResult CheckCode([FromBody] CheckCodeRequest request) => _auth.CheckCode(request);

    /// <summary>
    /// Takes the same code payload as Register but needs a signed-in caller, whose identity is
    /// passed along.
    /// </summary>
    [HttpPost]
    [Authorize]
    [Route("AddUser")]
    public IActionResult AddUser([FromBody] CheckCodeRequest request) => _auth.AddUser(request, CurrentUser);

    /// <summary>
    /// Open counterpart of AddUser, with no caller identity.
    /// </summary>
    [HttpPost]
    [Route("Register")]
    public IActionResult Register([FromBody] CheckCodeRequest request) => _auth.Register(request);

    [HttpPost]
    [Route("CheckCodeWithSetUserPassword")]
    public IActionResult CheckCodeWithSetUserPassword([FromBody] CheckCodeWithSetUserPasswordRequest request) =>
        _auth.CheckCodeWithSetUserPassword(request);

    /// <summary>
    /// Needs sign-in; the new address is handled by the service for the current user.
    /// </summary>
    [HttpPost]
    [Authorize]
    [Route("AddEmail")]
    public IActionResult AddEmail([FromBody] Entities.AddEmailRequest request) => _auth.AddEmail(request, CurrentUser);

    [HttpPost]
    [Route("Forgot")]
    public IActionResult Forgot([FromBody] Entities.ForgotPwdRequest request) => _auth.Forgot(request);

    /// <summary>
    /// Needs sign-in, unlike Forgot, and hands the caller to the service.
    /// </summary>
    [HttpPost]
    [Authorize]
    [Route("BulkForgot")]
    public IActionResult BulkForgot([FromBody] BulkForgotPwdRequest request) => _auth.BulkForgot(request, CurrentUser);

    /// <summary>
    /// Open route; only the token data in the body reaches the service.
    /// </summary>
    [HttpPost]
    [Route("Refresh")]
    public IActionResult Refresh([FromBody] RefreshTokenData request) => _auth.Refresh(request);

    /// <summary>
    /// Logout uses GET and passes only the signed-in user.
    /// </summary>
    [HttpGet]
    [Authorize]
    [Route("Logout")]
    public IActionResult Logout() => _auth.Logout(CurrentUser);

    /// <summary>
    /// Needs sign-in; which sessions close is decided by the service from the request and the
    /// caller.
    /// </summary>
    [HttpPost]
    [Authorize]
    [Route("CloseSessions")]
    public IActionResult CloseSessions([FromBody] CloseSessionsRequest request) => _auth.CloseSessions(request, CurrentUser);

    [HttpPost]
    [Authorize]
    [Route("ChangePassword")]
    public IActionResult ChangePassword([FromBody] ChangePasswordRequest request) => _auth.ChangePassword(request, CurrentUser);

    /// <summary>
    /// All three query values are optional as bound, and a missing userId arrives as null.
    /// </summary>
    [HttpGet]
    [Route("UserDataExists")]
    public IActionResult UserDataExists([FromQuery] string field, [FromQuery] Entities.ExistField existField, [FromQuery] long? userId) =>
        _auth.UserDataExists(field, existField, userId);

    [HttpGet]
    [Route("EmailExists")]
    public IActionResult EmailExists([FromQuery] string email) => _auth.EmailExists(email);

    /// <summary>
    /// Needs sign-in and passes the caller; LoginResetPassword below takes the same body without
    /// sign-in.
    /// </summary>
    [HttpPost]
    [Authorize]
    [Route("ResetPassword")]
    public IActionResult ResetPassword([FromBody] ResetPasswordRequest request) => _auth.ResetPassword(request, CurrentUser);

    [HttpPost]
    [Route("LoginResetPassword")]
    public IActionResult LoginResetPassword([FromBody] ResetPasswordRequest request) => _auth.LoginResetPassword(request);

    [HttpPost]
    [Route("CheckCodeWithSetPasswordByUser")]
    public IActionResult CheckCodeWithSetPasswordByUser([FromBody] CheckCodeWithSetUserPasswordRequest request) =>
        _auth.CheckCodeWithSetPasswordByUser(request);

    /// <summary>
    /// The code comes from the query string and is null when absent.
    /// </summary>
    [HttpGet]
    [Route("CheckSetPasswordCode")]
    public IActionResult CheckSetPasswordCode([FromQuery] string code) => _auth.CheckSetPasswordCode(code);
}
