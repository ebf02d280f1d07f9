/*
 * Request body that names one entity, by id and type, to hide or unhide.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Controllers.UserHiddenEntities.Entities
{   
    public sealed class UserHiddenEntitiesRequest
    {
        public long EntityId { get; set; }
        public EntityTypes EntityType { get; set; }
    }
}
