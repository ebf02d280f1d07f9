/*
 * Declares one call that records an authentication action for an HTTP request, by nullable user id
 * and login.
 */
using Microsoft.AspNetCore.Http;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Controllers.Services;

public interface IUserAuthActivityService
{
	void UserAuthActivity(HttpContext context, AuthActionType type, long? userId, string login);
}
