/*
 * Plain data holder for one favourite entry: an entity id, an integer type, the user id and an
 * optional timestamp.
 */
using System;

namespace Storage.Server.Services.Impl.Favorites
{
    public sealed class UserFavoriteDataModel
    {
        public long Id { get; set; }
        public long EntityId { get; set; }
        public int Type { get; set; }
        public long UserId { get; set; }
        public DateTime? Timestamp { get; set; }
    }
}
