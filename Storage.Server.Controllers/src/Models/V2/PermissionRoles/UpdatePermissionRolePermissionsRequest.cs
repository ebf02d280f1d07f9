namespace Storage.Server.Controllers.Models.V2.PermissionRoles
{
    /// <summary>
    /// Sets the full permission set attached to the role.
    /// </summary>
    public sealed class UpdatePermissionRolePermissionsRequest
    {
        /// <summary>
        /// Permissions that should be attached to the role.
        /// Missing permissions are created automatically.
        /// </summary>
        /// <example>["users.profile.read", "users.profile.write"]</example>
        public string[] PermissionCodes { get; set; }
    }
}
