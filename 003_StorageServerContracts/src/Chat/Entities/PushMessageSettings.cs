namespace Storage.Server.Contracts.Chat.Entities
{
    /// <summary>
    /// Push settings for group events. They are implicitly numbered from 0, so order matters if
    /// stored.
    /// </summary>
    public enum PushMessageSettings : int
    {
        Invite,
        InviteUser,
        InviteAll,
        Delete,
        Join,
        JoinFromLink,
        NameAdd,
        NameChange,
        AvatarAdd,
        AvatarChange
    }
}
