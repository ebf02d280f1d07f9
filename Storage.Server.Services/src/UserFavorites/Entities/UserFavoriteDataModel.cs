/*
 * Stored favorite row that links a user to an entity, with the entity type as an integer code and
 * a nullable timestamp.
 */
namespace Storage.Server.Services.UserFavorites.Entities;

public class UserFavoriteDataModel
{
    public long Id { get; set; }
    
    public long EntityId { get; set; }
    
    /// <inheritdoc cref="Storage.Server.Contracts.EntityTypes"/>
    public int Type { get; set; }
    
    public long UserId { get; set; }
    
    public DateTime? Timestamp { get; set; }
}
