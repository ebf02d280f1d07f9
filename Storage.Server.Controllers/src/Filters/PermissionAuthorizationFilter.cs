using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Checks attributive rules through the service and calculates the required codes through a resolver for cases where the list of permissions depends on the incoming object.
/// </summary>
public sealed class PermissionAuthorizationFilter : IAsyncAuthorizationFilter
{
    /// <summary>
    /// Current service
    /// </summary>
    private readonly IUserPermissionService _userPermissionService;
    
    private readonly IUserRepository _userRepository;

    /// <summary>
    /// Creates an access verification filter for controller and action attributes.
    /// </summary>
    public PermissionAuthorizationFilter(IUserPermissionService userPermissionService,
        IUserRepository userRepository)
    {
        _userPermissionService = userPermissionService;
        _userRepository = userRepository;
    }

    /// <summary>
    /// Checks the attributes of role-based access and permissions.
    /// </summary>
    public Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // AllowAnonymous on the endpoint, controller or action skips every permission attribute
        // here.
        if (HasAllowAnonymous(context))
        {
            return Task.CompletedTask;
        }

        // No permission attributes means the action is open to any user who gets this far.
        var attributes = GetPermissionAttributes(context);
        if (attributes.Count == 0)
        {
            return Task.CompletedTask;
        }

        var currentUser = CurrentUserHelper.GetActualCurrentUser(context, _userRepository);

        // Attributes are combined with AND: every attribute must pass, and the first failure
        // throws.
        foreach (var attribute in attributes)
        {
            EnsureAttributePermissions(currentUser, attribute);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks to see if the action is marked as accessible to all users.
    /// </summary>
    private static bool HasAllowAnonymous(AuthorizationFilterContext context)
    {
        if (context.ActionDescriptor.EndpointMetadata.OfType<IAllowAnonymous>().Any())
        {
            return true;
        }

        if (context.ActionDescriptor is not ControllerActionDescriptor controllerAction)
        {
            return false;
        }

        return controllerAction.ControllerTypeInfo.GetCustomAttributes(typeof(AllowAnonymousAttribute), true).Any() ||
               controllerAction.MethodInfo.GetCustomAttributes(typeof(AllowAnonymousAttribute), true).Any();
    }

    /// <summary>
    /// Gets a list of all access attributes specified on the controller and action.
    /// </summary>
    private static List<RequiresPermissionAttribute> GetPermissionAttributes(AuthorizationFilterContext context)
    {
        // Endpoint metadata already holds controller and action attributes. Reflection is only a
        // fallback for descriptors whose metadata has none, and then controller attributes come
        // before action attributes.
        var attributes = context.ActionDescriptor.EndpointMetadata
            .OfType<RequiresPermissionAttribute>()
            .ToList();

        if (attributes.Count > 0)
        {
            return attributes;
        }

        if (context.ActionDescriptor is not ControllerActionDescriptor controllerAction)
        {
            return attributes;
        }

        attributes.AddRange(controllerAction.ControllerTypeInfo
            .GetCustomAttributes(typeof(RequiresPermissionAttribute), true)
            .OfType<RequiresPermissionAttribute>());

        attributes.AddRange(controllerAction.MethodInfo
            .GetCustomAttributes(typeof(RequiresPermissionAttribute), true)
            .OfType<RequiresPermissionAttribute>());

        return attributes;
    }

    /// <summary>
    /// Normalizes the list of permissions from an attribute to eliminate empty entries and duplicates.
    /// </summary>
    /// <param name="attribute">The attribute containing the source list of permissions.</param>
    /// <returns>Unique, non-blank permission codes.</returns>
    private static List<string> NormalizePermissionCodes(RequiresPermissionAttribute attribute)
    {
        // Unlike the resolved filter, Distinct here is case-sensitive. For example "Read" and
        // "read" are both kept and both checked.
        return attribute.PermissionCodes
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Checks the list of permissions for an attribute using AND/OR semantics.
    /// </summary>
    /// <param name="currentUser">Current user.</param>
    /// <param name="attribute">Attribute with declared permission codes.</param>
    private void EnsureAttributePermissions(User currentUser, RequiresPermissionAttribute attribute)
    {
        var permissionCodes = NormalizePermissionCodes(attribute);
        // An attribute with no usable codes denies access instead of allowing it.
        if (permissionCodes.Count == 0)
        {
            ThrowNoRights();
            return;
        }

        if (attribute.RequireAll)
        {
            // All codes are checked together through the service.
            _userPermissionService.EnsurePermissions(currentUser, permissionCodes);
            return;
        }

        // In OR mode one code is enough, and Any stops at the first match.
        if (permissionCodes.Any(permissionCode => _userPermissionService.HasPermission(currentUser, permissionCode)))
        {
            return;
        }

        ThrowNoRights();
    }

    /// <summary>
    /// Throws a unified application error when access rights are insufficient.
    /// </summary>
    private static void ThrowNoRights()
    {
        // Both permission filters raise the same status and error code 51006, so clients see one
        // kind of denial.
        throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
    }
}
