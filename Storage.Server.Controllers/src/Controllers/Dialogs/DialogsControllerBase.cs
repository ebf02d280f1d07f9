using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using R7.Dialogs.Service.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;

namespace Storage.Server.Controllers.Controllers.Dialogs;

/// <summary>
/// Base of the dialogs controllers: the signed-in user as the dialogs service knows it, the
/// credentials the dialogs service calls the storage back with, and the answers to the dialogs
/// service's errors.
/// </summary>
[Authorize]
[DialogsExceptionFilter]
public abstract class DialogsControllerBase : BaseController
{
    /// <summary>The signed-in user; null on anonymous actions.</summary>
    protected DialogsUser DialogsUser
    {
        get
        {
            var user = CurrentUser;
            return user == null
                ? null
                : new DialogsUser { Id = user.Id, Name = user.Name ?? user.Login, Email = user.Email, CustomerId = user.CustomerId };
        }
    }

    /// <summary>This storage's address as the request reached it, and the caller's access token.</summary>
    protected Ks24Credentials Ks24Credentials => new()
    {
        ServerUrl = $"{Request.Scheme}://{Request.Host.ToUriComponent()}{Request.PathBase}",
        AccessToken = CurrentIdentity?.AccessToken?.Token
    };
}
