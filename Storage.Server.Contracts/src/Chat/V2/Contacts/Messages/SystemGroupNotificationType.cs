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

        UserJoinedToGroupByInviteLink,
        /// <summary>Members left the group; from another version's ChatMemberManager.SendChatPush (004 Managers); new value.</summary>
        MembersExited = 8,
        /// <summary>Members unblocked; from another version's ChatMemberManager.SendChatPush (004 Managers); new value.</summary>
        MembersUnlocked = 9,
        /// <summary>A group created (approved); from another version's ChatMemberManager.SendChatPush (004 Managers); new value.</summary>
        GroupCreated = 10,
        /// <summary>A channel created; from another version's ChatMemberManager.SendChatPush (004 Managers); new value.</summary>
        ChannelCreated = 11
    }
}
