namespace Storage.Server.Controllers.Filters;

public sealed partial class ResolvedPermissionResult
{
    /// <summary>
    /// Returns a result with the permission codes, given one by one, required by the action.
    /// </summary>
    public static ResolvedPermissionResult ForPermissions(params string[] permissionCodes)
    {
        return ForPermissions((IEnumerable<string>)permissionCodes);
    }
}
