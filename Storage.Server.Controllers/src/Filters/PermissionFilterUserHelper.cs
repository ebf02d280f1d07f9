/*
 * Answers the two questions the permission filters in this namespace ask before acting: whether
 * [AllowAnonymous] applies, and which attributes of a given type are declared, checking endpoint
 * metadata first and falling back to reflection over the controller and action method.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Internal helpers for permission-related MVC filters.
/// </summary>
internal static class PermissionFilterUserHelper
{
    /// <summary>
    /// Checks the attribute [AllowAnonymous] on an action or controller.
    /// </summary>
    public static bool HasAllowAnonymous(FilterContext context)
    {
        // Any IAllowAnonymous entry counts, not only AllowAnonymousAttribute.
        if (context.ActionDescriptor.EndpointMetadata.OfType<IAllowAnonymous>().Any())
        {
            return true;
        }

        // Without a controller descriptor there is no type or method to reflect over, so the
        // answer is no.
        if (context.ActionDescriptor is not ControllerActionDescriptor controllerAction)
        {
            return false;
        }

        return controllerAction.ControllerTypeInfo.GetCustomAttributes(typeof(AllowAnonymousAttribute), true).Any() ||
               controllerAction.MethodInfo.GetCustomAttributes(typeof(AllowAnonymousAttribute), true).Any();
    }

    /// <summary>
    /// Returns attributes of a given type from an action or controller.
    /// </summary>
    public static List<TAttribute> GetAttributes<TAttribute>(FilterContext context) where TAttribute : Attribute
    {
        var attributes = context.ActionDescriptor.EndpointMetadata
            .OfType<TAttribute>()
            .ToList();

        // Returning here on any metadata match keeps the reflection fallback from adding
        // duplicates of those entries.
        if (attributes.Count > 0)
        {
            return attributes;
        }

        if (context.ActionDescriptor is not ControllerActionDescriptor controllerAction)
        {
            return attributes;
        }

        // Controller attributes are listed before method attributes, including inherited ones.
        attributes.AddRange(controllerAction.ControllerTypeInfo
            .GetCustomAttributes(typeof(TAttribute), true)
            .OfType<TAttribute>());

        attributes.AddRange(controllerAction.MethodInfo
            .GetCustomAttributes(typeof(TAttribute), true)
            .OfType<TAttribute>());

        return attributes;
    }
}
