namespace Storage.Server.Controllers.Filters;

/// <summary>
/// The result of evaluating dynamic access to the action based on the request.
/// </summary>
public sealed partial class ResolvedPermissionResult
{
    /// <summary>
    /// Creates an instance of the dynamic access resolution result.
    /// </summary>
    private ResolvedPermissionResult(IEnumerable<string> permissionCodes, bool isNoOp, bool isInvalidRequest,
        bool isForbidden)
    {
        // A null code list becomes empty, so PermissionCodes is never null.
        PermissionCodes = permissionCodes ?? [];
        IsNoOp = isNoOp;
        IsInvalidRequest = isInvalidRequest;
        IsForbidden = isForbidden;
    }

    /// <summary>
    /// List of permissions that must be present in the system based on the incoming request.
    /// </summary>
    public IEnumerable<string> PermissionCodes { get; }

    /// <summary>
    /// Indicates that the request does not require additional permissions.
    /// </summary>
    public bool IsNoOp { get; }

    /// <summary>
    /// Indicates an invalid request; the action itself must return a standard validation error.
    /// </summary>
    public bool IsInvalidRequest { get; }

    /// <summary>
    /// Indicates that access is prohibited by dynamic filter logic.
    /// </summary>
    public bool IsForbidden { get; }

    /// <summary>
    /// Returns a result with a list of permission codes required by the action.
    /// </summary>
    public static ResolvedPermissionResult ForPermissions(IEnumerable<string> permissionCodes)
    {
        // The filter still denies an empty list here unless AllowEmpty is set.
        return new ResolvedPermissionResult(permissionCodes, false, false, false);
    }

    /// <summary>
    /// Returns a result where no additional permissions are required.
    /// </summary>
    public static ResolvedPermissionResult NoOp()
    {
        // This skips code checks for this attribute only. Other attributes are still evaluated.
        return new ResolvedPermissionResult([], true, false, false);
    }

    /// <summary>
    /// Returns a result indicating the request should be handled by normal model binding validation.
    /// </summary>
    public static ResolvedPermissionResult InvalidRequest()
    {
        // The filter lets the action run so binding and validation errors surface normally.
        return new ResolvedPermissionResult([], false, true, false);
    }

    /// <summary>
    /// Returns a result in which the action must be forbidden due to dynamic access logic.
    /// </summary>
    public static ResolvedPermissionResult Forbidden()
    {
        // This always causes the filter to throw NoRights, regardless of any codes.
        return new ResolvedPermissionResult([], false, false, true);
    }
}
