using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.PermissionRoles;
using Microsoft.Extensions.DependencyInjection;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Checks access based on request data after binding parameters and validating <c>ModelState</c>.
/// </summary>
public sealed class ResolvedPermissionAuthorizationFilter : IAsyncActionFilter
{
    /// <summary>
    /// Current service
    /// </summary>
    private readonly IUserPermissionService _userPermissionService;
    
    private readonly IUserRepository _userRepository;

    /// <summary>
    /// Creates an instance of a filter that calculates access to the target action based on the request.
    /// </summary>
    /// <param name="userRepository">User warehouse.</param>
    /// <param name="userPermissionService">User rights service.</param>
    public ResolvedPermissionAuthorizationFilter(IUserPermissionService userPermissionService,
        IUserRepository userRepository)
    {
        _userPermissionService = userPermissionService;
        _userRepository = userRepository;
    }

    /// <summary>
    /// Checks action resolver attributes before calling the controller method.
    /// </summary>
    /// <param name="context">Action execution context.</param>
    /// <param name="next">Pipeline continuation delegate.</param>
    /// <returns>Filter completion task.</returns>
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // This runs as an action filter, so the resolver sees bound arguments.
        var attributes = PermissionFilterUserHelper.GetAttributes<RequiresResolvedPermissionAttribute>(context);
        // On anonymous endpoints only attributes with ApplyToAnonymous are kept. All others are
        // skipped.
        if (PermissionFilterUserHelper.HasAllowAnonymous(context))
        {
            attributes = attributes.Where(x => x.ApplyToAnonymous).ToList();
        }

        if (attributes.Count == 0)
        {
            await next().ConfigureAwait(false);
            return;
        }

        var currentUser = CurrentUserHelper.GetActualCurrentUser(context, _userRepository);

        // Every attribute must pass. Its resolver runs and may throw before the action executes.
        foreach (var attribute in attributes)
        {
            EnsureAttributePermissions(context, currentUser, attribute);
        }

        await next().ConfigureAwait(false);
    }

    /// <summary>
    /// Calls the resolver, checks the returned access code list, and applies the AND/OR behavior.
    /// </summary>
    /// <param name="context">Action execution context.</param>
    /// <param name="currentUser">Current user.</param>
    /// <param name="attribute">Declared dynamic access resolution attribute.</param>
    private void EnsureAttributePermissions(ActionExecutingContext context, User currentUser,
        RequiresResolvedPermissionAttribute attribute)
    {
        // The resolver comes from DI when registered. Otherwise it is built with constructor
        // injection for each call.
        var resolver = (IResolvedPermissionResolver)ActivatorUtilities.GetServiceOrCreateInstance(
            context.HttpContext.RequestServices,
            attribute.ResolverType);

        var resolvedPermission = resolver.Resolve(context);
        // A null result is treated the same as an explicit Forbidden.
        if (resolvedPermission == null || resolvedPermission.IsForbidden)
        {
            ThrowNoRights();
        }

        // An invalid request passes through so the action can return its usual validation error.
        // NoOp means nothing more is required.
        if (resolvedPermission.IsInvalidRequest || resolvedPermission.IsNoOp)
        {
            return;
        }

        // Codes are normalised case-insensitively here. For example "A" and " a" collapse into one
        // entry.
        var permissionCodes = NormalizePermissionCodes(resolvedPermission.PermissionCodes);
        if (permissionCodes.Count == 0)
        {
            // An empty list is allowed only when the attribute opts in with AllowEmpty. Otherwise
            // it is denied.
            if (attribute.AllowEmpty)
            {
                return;
            }

            ThrowNoRights();
            return;
        }

        if (attribute.RequireAll)
        {
            _userPermissionService.EnsurePermissions(currentUser, permissionCodes);
            return;
        }

        // In OR mode one granted code is enough.
        if (permissionCodes.Any(permissionCode => _userPermissionService.HasPermission(currentUser, permissionCode)))
        {
            return;
        }

        ThrowNoRights();
    }

    /// <summary>
    /// Normalizes the list of permissions to eliminate empty entries and duplicates.
    /// </summary>
    /// <param name="permissionCodes">The source permission codes.</param>
    /// <returns>Unique permission codes.</returns>
    private static List<string> NormalizePermissionCodes(IEnumerable<string>? permissionCodes)
    {
        return (permissionCodes ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Throws a unified application error when access rights are insufficient.
    /// </summary>
    private static void ThrowNoRights()
    {
        throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
    }
}
