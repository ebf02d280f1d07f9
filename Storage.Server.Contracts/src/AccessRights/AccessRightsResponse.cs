using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.AccessRights
{
    /// <summary>
    /// Access rights on an entity, split into rights for roles and rights for users.
    /// </summary>
    public sealed class AccessRightsResponse
    {
        /// <summary>
        /// Id сущности
        /// </summary>
        public Int64 EntityId { get; set; }
        /// <summary>
        /// Тип сущности
        /// </summary>
        public EntityTypes EntityType { get; set; }
        /// <summary>
        /// Права для ролей
        /// </summary>
        public ICollection<AccessItemDto> Roles { get; set; }
        /// <summary>
        /// Права для пользователей
        /// </summary>
        public ICollection<AccessItemDto> Users { get; set; }
    }

    /// <summary>
    /// Access given to one role or user id.
    /// </summary>
    public sealed class AccessItemDto
    {
        public Int64 Id { get; set; }
        /// <summary>
        /// Права доступа
        /// </summary>
        public AccessType AccessType { get; set; }
    }
}
