/*
 * Role data: its identity, name and description, PermissionRoleType, and the attached permission
 * codes.
 */
using Storage.Server.Contracts.PermissionRoles;

namespace Storage.Server.Controllers.Models.V2.PermissionRoles
{
    public sealed class PermissionRoleModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PermissionRoleType Type { get; set; }
        
        /// <summary>
        /// Null until assigned, since no initializer supplies an empty array.
        /// </summary>
        public string[] PermissionCodes { get; set; }
    }
}
