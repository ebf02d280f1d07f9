/*
 * Flat favorite record: its id, entity id, numeric type code, user id and optional timestamp.
 */
namespace Storage.Server.Services.UserFavorites.Entities;

public class UserFavoriteDataModel
{
    public long Id { get; set; }
    public long EntityId { get; set; }
    public int Type { get; set; }
    public long UserId { get; set; }
    public DateTime? Timestamp { get; set; }
}
