namespace Storage.Server.Controllers.Models.V2.PermissionRoles
{
    /// <summary>
    /// Null or empty Query lists every role.
    /// </summary>
    public sealed class PermissionRoleListRequest
    {
        /// <summary>
        /// Search query for filtering roles by name or description.
        /// Example: "adm"
        /// </summary>
        /// <example>adm</example>
        public string Query { get; set; }
    }
}
