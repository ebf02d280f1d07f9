/*
 * Blocks a request with 403 only when all of these hold: Sec-Fetch-Site is "cross-site", there is
 * no Authorization header, the UI auth cookie is present, and the action lacks [AllowAnonymous]. A
 * POST, PUT or other non-read method is then always blocked. GET, HEAD and OPTIONS are blocked
 * only when the action name starts with a state-changing prefix. Example with the cookie: a
 * cross-site GET to DeleteFile gets 403, a GET to GetFile passes, and a POST to GetFile gets 403.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Services;

namespace Storage.Server.Controllers.Filters;

/// <summary>
/// CSRF-защита: запросы с другого сайта с cookie-аутентификацией согласно <c>Sec-Fetch-Site</c> блокируются.
/// </summary>
public sealed class CrossSiteRequestFilter : IAuthorizationFilter
{
    private const string FetchSiteHeader = "Sec-Fetch-Site";

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var request = context.HttpContext.Request;
        // A missing header becomes an empty string, so the request is not treated as cross-site
        // and passes.
        if (!string.Equals(request.Headers[FetchSiteHeader].ToString(), "cross-site", StringComparison.OrdinalIgnoreCase))
            return;

        // cross-site проверяем только cookie-аутентификацию 
        if (request.Headers.ContainsKey("Authorization") ||
            !request.Cookies.ContainsKey(TokenResponseExtension.UiNameAuthCookie))
            return;

        // экшены с [AllowAnonymous]
        if (context.ActionDescriptor.EndpointMetadata.OfType<Microsoft.AspNetCore.Authorization.IAllowAnonymous>().Any())
            return;

        // методом GET/HEAD/OPTIONS без названия мутирующего действия
        // остаются просто запросами, а фильтруются только запросы на основе имени действия и метода
        // прикрепленного экшена.
        if (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method) || HttpMethods.IsOptions(request.Method))
        {
            // A descriptor that is not a controller action yields a null name, which never counts
            // as state-changing, so such a read request passes.
            if (!IsStateChanging((context.ActionDescriptor as ControllerActionDescriptor)?.ActionName))
                return;
        }

        // Setting Result short-circuits the pipeline, so the action never runs.
        context.Result = new Microsoft.AspNetCore.Mvc.ObjectResult(new
        {
            error_description = "Cross-site request is not allowed",
        })
        {
            StatusCode = StatusCodes.Status403Forbidden,
        };
    }

    /// <summary>
    /// Case-insensitive prefix test on the action name. "deleteItem" matches "Delete", and
    /// "SettingsList" also matches "Set". Null or empty names return false.
    /// </summary>
    private static bool IsStateChanging(string? actionName)
    {
        if (string.IsNullOrEmpty(actionName))
            return false;

        foreach (var prefix in StateChangingPrefixes)
        {
            if (actionName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Order does not matter: the first matching prefix returns true.
    /// </summary>
    private static readonly string[] StateChangingPrefixes =
    {
        "Add",
        "Apply",
        "Archive",
        "Assign",
        "Block",
        "Cancel",
        "Change",
        "Clear",
        "Convert",
        "Copy",
        "Create",
        "Decline",
        "Delete",
        "Disable",
        "Duplicate",
        "Edit",
        "Enable",
        "Favorite",
        "Generate",
        "Grant",
        "Import",
        "Invite",
        "Label",
        "Lock",
        "Logout",
        "Mark",
        "Move",
        "Reindex",
        "Remove",
        "Rename",
        "Reopen",
        "Reset",
        "Restore",
        "Revoke",
        "Save",
        "Send",
        "Set",
        "Start",
        "Stop",
        "Sync",
        "Unarchive",
        "Unblock",
        "Unlock",
        "Update",
        "Upload",
    };
}
