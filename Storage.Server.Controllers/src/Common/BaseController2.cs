using Microsoft.AspNetCore.Mvc;

using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Services;

namespace Storage.Server.Controllers.Common;

/// <summary>
/// BaseController
/// </summary>
public class BaseController2 : Controller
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
    /// <returns></returns>
    protected string AddDeviceUid(string domain)
    {
        // An existing device cookie is reused. A new GUID is created and written only when the
        // cookie is missing or empty.
        string uidOfDevice = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
        if (string.IsNullOrEmpty(uidOfDevice))
        {
            uidOfDevice = Guid.NewGuid().ToString();
            Response.AddDeviceCookie(Request, domain, uidOfDevice, true);
        }

        return uidOfDevice;
    }

    /// <summary>
    /// Получает Uid устройва, при его отсутствии - записывает новый. Наличие получает из Cookie или заголовка. 
    /// При добавлении в качестве источника использует Cookie
    /// </summary>
    /// <returns></returns>
    protected string GetOrAddDevice()
    {
        // A cookie that is present wins even when its value is empty. The header is read only when
        // no cookie exists.
        string uidOfDevice;
        if (Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
        {
            uidOfDevice = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
        }
        else
        {
            uidOfDevice = Request.Headers[TokenResponseExtension.NameDeviceUidCookie];
            if (string.IsNullOrWhiteSpace(uidOfDevice))
            {
                uidOfDevice = Guid.NewGuid().ToString();
                uidOfDevice = AddDeviceUid(Request.Host.Host);
            }
        }


        return uidOfDevice;
    }


    /// <summary>
    /// Falls back to a context built from the request when there is no authenticated user.
    /// </summary>
    protected ApiContext GetApiContext() => CurrentUser?.ApiContext ?? FixUserActivityExtension.GetApiContext(Request);


    protected void AddSecurePolicy()
    {
        // Uses the same policy value as BaseController, so both base classes send an identical
        // header.
        Response.Headers.Add("Content-Security-Policy", BaseController.SecurePolicyValue);
    }
}
