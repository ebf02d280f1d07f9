/*
 * Carries a single nullable entity id, an array of ids, and the entity type they share.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserFavorites.Dto;

public sealed class UserFavoritePersistRequest
{
    public long? EntityId { get; set; }

    public long[] EntityIds { get; set; }
    public EntityTypes Type { get; set; }
}
