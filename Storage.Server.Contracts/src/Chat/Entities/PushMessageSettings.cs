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
        AvatarChange,
        /// <summary>Delete of another version's DeleteChatMemberMessageHandler (009 Handlers/Old): members leave with no push or system message; new value.</summary>
        SilentDelete = 10,
        /// <summary>Invite of another version's AddDefaultUserRelationMessageHandler (009 Handlers/Old): a newly registered user joins the chats he was invited to before; new value.</summary>
        Chats = 11,
        /// <summary>Users added to a group by a member, announced as UserAddedUserToGroup; from another version's ChatMemberManager.SendChatPush (004 Managers); new value.</summary>
        UserAdded = 12,
        /// <summary>A member's joining approved (ChatMemberManager.UpdateState), announced as UserAddedUserToGroup; new value.</summary>
        MemberApproved = 13,
        /// <summary>A user left the group, announced as MembersExited; from another version's ChatMemberManager.SendChatPush (004 Managers); new value.</summary>
        UserLeft = 14,
        /// <summary>Members unblocked, announced as MembersUnlocked; from another version's ChatMemberManager.SendChatPush (004 Managers); new value.</summary>
        UserUnlock = 15,
        /// <summary>A group approved, announced as GroupCreated; from another version's ChatMemberManager.SendChatPush (004 Managers); new value.</summary>
        RoomApproved = 16,
        /// <summary>A channel created, announced as ChannelCreated; from another version's ChatMemberManager.SendChatPush (004 Managers); new value.</summary>
        RoomCreated = 17,
        /// <summary>Push of a mention, sent to a contact invited by another user (009 InviteContactsMessageHandler of another version); new value</summary>
        Mention = 18,
        /// <summary>Ordinary push setting of members added together (009 InviteContactsMessageHandler of another version); new value</summary>
        Common = 19
    }
}
