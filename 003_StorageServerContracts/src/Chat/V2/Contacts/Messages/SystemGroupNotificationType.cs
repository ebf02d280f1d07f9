namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    /// <summary>
    /// Kinds of system message posted to a group. Unknown is 0, and the others follow from 1.
    /// </summary>
    public enum SystemGroupNotificationType
    {
        Unknown = 0,

        UserAddedUserToGroup,

        UserDeletedUserFromGroup,

        UserAddedGroupAvatar,

        UserChangedGroupAvatar,

        UserAddedGroupName,

        UserChangedGroupName,

        UserJoinedToGroupByInviteLink
    }
}
