using Storage.Server.Dal.Favorites;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Add delete favorite action
    /// </summary>
    public sealed class AddDeleteFavoriteUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Entity Id
        /// </summary>
        public long? EntityId { get; set; }

        /// <summary>
        /// Entity's id
        /// </summary>
        public long[] EntityIds { get; set; }

        /// <summary>
        /// Names
        /// </summary>
        public string[] Names { get; set; }

        /// <summary>
        /// Favorite type
        /// </summary>
        public FavoriteTypes Type { get; set; }

        /// <summary>
        /// Added entity
        /// </summary>
        public UserActionEntity Entity { get; set; }
    }
}
