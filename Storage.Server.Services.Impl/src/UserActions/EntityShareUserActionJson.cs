using System.Collections.Generic;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    ///     Json object for event store
    /// </summary>
    public sealed class EntityShareUserActionJson : UserActionJsonBase
    {
        /// <summary>
        ///     Roles
        /// </summary>
        public List<UserActionEntity> Roles { get; set; }

        /// <summary>
        ///     Users
        /// </summary>
        public List<UserActionEntity> Users { get; set; }

        /// <summary>
        ///     Entities
        /// </summary>
        public List<UserActionEntity> Entities { get; set; }
    }
}
