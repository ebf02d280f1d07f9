using System.Collections.Generic;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Services.AccessRights
{
    /// <summary>
    /// Rights set on one object: for roles and for users, and the owner of the object.
    /// </summary>
    public class AccessRightCommonResponse
    {
        /// <summary>
        /// Rights given to roles.
        /// </summary>
        public List<RoleAccessRight> RoleAccessRights { get; set; }

        /// <summary>
        /// Rights given to users.
        /// </summary>
        public List<UserAccessRight> UserAccessRights { get; set; }

        /// <summary>
        /// Owner of the object, when it has one.
        /// </summary>
        public long? OwnerId { get; set; }
    }
}
