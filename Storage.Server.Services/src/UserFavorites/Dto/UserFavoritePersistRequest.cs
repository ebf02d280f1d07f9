/*
 * Carries a nullable single entity id, an array of entity ids, and the entity type the request
 * applies to.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserFavorites.Dto;

public sealed class UserFavoritePersistRequest
{
    public long? EntityId { get; set; }
    
    public long[] EntityIds { get; set; }
    
    public EntityTypes Type { get; set; }
}
