using Microsoft.AspNetCore.Mvc.Filters;

namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Declares access requirements at the action level using role and permission rules.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class RequiresPermissionAttribute : Attribute
{
    /// <summary>
    /// Creates a declaration of access requirements for a controller or action.
    /// </summary>
    public RequiresPermissionAttribute(params string[] permissionCodes)
    {
        // A null params array becomes empty. An empty list makes the authorization filter deny
        // access.
        PermissionCodes = permissionCodes ?? [];
    }

    /// <summary>
    /// Returns a set of permissions that must be minimally available to the current user,
    /// taking into account attributive rules.
    /// </summary>
    public string[] PermissionCodes { get; }

    /// <summary>
    /// Indicates whether all permissions must be present to authorize the action.
    /// </summary>
    public bool RequireAll { get; set; } = true;
}

/// <summary>
/// Marks the method so that the required access codes are calculated from the incoming request.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class RequiresResolvedPermissionAttribute : Attribute
{
    /// <summary>
    /// Creates a declaration for a resolver that calculates access based on the incoming request, without statically setting the code list in the attribute.
    /// </summary>
    public RequiresResolvedPermissionAttribute(Type resolverType)
    {
        // A wrong resolver type fails when the attribute is constructed, not later during a
        // request.
        ResolverType = resolverType ?? throw new ArgumentNullException(nameof(resolverType));
        if (!typeof(IResolvedPermissionResolver).IsAssignableFrom(resolverType))
        {
            throw new ArgumentException("Resolver должен реализовывать IResolvedPermissionResolver.", nameof(resolverType));
        }
    }

    /// <summary>
    /// The type of resolver that computes the action's required permissions as part of the authorization process.
    /// </summary>
    public Type ResolverType { get; }

    /// <summary>
    /// Determines whether all permissions must be present when the attribute is evaluated.
    /// Does not affect AttributiveRule, which is always checked through CheckAccess.
    /// </summary>
    public bool RequireAll { get; set; } = true;

    /// <summary>
    /// Allows the resolver to return an empty list of codes if role/attribute checks are sufficient, but the action must be forbidden when a valid request is made.
    /// </summary>
    public bool AllowEmpty { get; set; }

    /// <summary>
    /// Indicates that the resolver is also applied when [AllowAnonymous] is present, but the current user is not authenticated.
    /// </summary>
    public bool ApplyToAnonymous { get; set; }
}
