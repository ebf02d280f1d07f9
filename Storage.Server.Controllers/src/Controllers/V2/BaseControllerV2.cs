using Microsoft.AspNetCore.Mvc;

using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Services;

namespace Storage.Server.Controllers.Controllers.V2;

/// <summary>
/// Base of the v2 API controllers: the signed-in identity and user of the request.
/// </summary>
public class BaseControllerV2 : ControllerBase
{
    /// <summary>
    /// LocalClaimsPrincipal
    /// </summary>
    protected LocalClaimsPrincipal? LocalClaimsPrincipal => User as LocalClaimsPrincipal;

    /// <summary>
    /// UserIdentity
    /// </summary>
    protected UserIdentity? CurrentIdentity => LocalClaimsPrincipal?.CurrentIdentity as UserIdentity;

    /// <summary>
    /// Пользователь
    /// </summary>
    protected User? CurrentUser => CurrentIdentity?.User;

    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    protected long? UserId => CurrentIdentity?.User?.Id;

    /// <summary>
    /// Генерирует UID устройства, записывает в Cookie и возвращает
    /// </summary>
    protected string AddDeviceUid(string domain)
    {
        string uidOfDevice = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
        if (string.IsNullOrEmpty(uidOfDevice))
        {
            uidOfDevice = Guid.NewGuid().ToString();
            Response.AddDeviceCookie(Request, domain, uidOfDevice, true);
        }

        return uidOfDevice;
    }

    /// <summary>
    /// The user's API context, or one built from the request when nobody is signed in.
    /// </summary>
    protected ApiContext GetApiContext() => CurrentUser?.ApiContext ?? FixUserActivityExtension.GetApiContext(Request);

    /// <summary>
    /// Sets the Content-Security-Policy header shared with <see cref="BaseController"/>.
    /// </summary>
    protected void AddSecurePolicy()
    {
        Response.Headers.Add("Content-Security-Policy", BaseController.SecurePolicyValue);
    }
}
