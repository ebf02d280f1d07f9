namespace Storage.Server.Contracts.Chat.V2.Users
{
    /// <summary>
    /// An entity whose avatar is stored or removed: a user or a contact.
    /// </summary>
    public sealed class PersistAvatarEntity
    {
        public long Id { get; set; }

        public AvatarType Type { get; set; }

        /// <summary>External id the avatar is stored under (ProfileController of another version); null when none.</summary>
        public string ExtId { get; set; }
    }
}
