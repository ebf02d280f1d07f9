namespace Storage.Server.Contracts.Chat.V2.Users
{
    /// <summary>
    /// An entity whose avatar is stored or removed: a user or a contact.
    /// </summary>
    public sealed class PersistAvatarEntity
    {
        public long Id { get; set; }

        public AvatarType Type { get; set; }
    }
}
