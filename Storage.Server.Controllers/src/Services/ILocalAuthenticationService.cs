/*
 * Declares the local authentication operations: login, registration and activation, code sending
 * and checking, password change, reset and recovery, token refresh, logout, session closing, and
 * existence checks for user data and emails. Every member except LoginKerberos returns an
 * IActionResult, so implementations choose the HTTP result themselves. Members that take a User
 * also receive the current user alongside the request.
 */
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Models.Auth;
using Storage.Server.Controllers.Models.V2.Authentication;
using Storage.Server.Controllers.Models.V2.ChatEncryption;

namespace Storage.Server.Controllers.Services
{
  public interface ILocalAuthenticationService
  {
    IActionResult HowMany();

    /// <summary>
    /// Unlike the other members, this returns a plain object and takes only an already resolved
    /// user.
    /// </summary>
    object LoginKerberos(User currentUser);

    /// <summary>
    /// Two members are declared on this line: Login and EmailActivation.
    /// </summary>
    IActionResult Login(LoginRequest loginCredentials); IActionResult EmailActivation(UsersRequest request);

    IActionResult SendCode(SendCodeRequest request);

    IActionResult CheckCode(CheckCodeRequest request);

    IActionResult AddUser(CheckCodeRequest request, User currentUser);

    IActionResult Register(CheckCodeRequest request);

    IActionResult CheckCodeWithSetUserPassword(CheckCodeWithSetUserPasswordRequest request);

    IActionResult AddEmail(AddEmailRequest request, User currentUser);

    IActionResult Forgot(ForgotPwdRequest request);

    IActionResult BulkForgot(BulkForgotPwdRequest request, User currentUser);

    IActionResult Refresh(RefreshTokenData request);

    IActionResult Logout(User currentUser);

    IActionResult CloseSessions(CloseSessionsRequest request, User currentUser);

    IActionResult ChangePassword(ChangePasswordRequest request, User currentUser);

    /// <summary>
    /// existField selects which field the value is checked against; userId is optional.
    /// </summary>
    IActionResult UserDataExists(string field, ExistField existField, long? userId);

    IActionResult EmailExists(string email);

    IActionResult ResetPassword(ResetPasswordRequest request, User currentUser);

    IActionResult LoginResetPassword(ResetPasswordRequest request);

    IActionResult CheckCodeWithSetPasswordByUser(CheckCodeWithSetUserPasswordRequest request);

    IActionResult CheckSetPasswordCode(string code);
  }
}
