namespace Storage.Server.Contracts.Chat.Entities
{
    /// <summary>
    /// Membership lifecycle. Negative values are rejections, and 0 (Invited) is the default.
    /// </summary>
    public enum ChatMemberStates
    {
        RejectedByUser = -2,
        RejectedByAdmin = -1,
        Invited = 0,
        RequestToAdd = 1,
        ApprovedByAdmin = 2,
        ApprovedByUser = 3,
        /// <summary>Another version's state of a member added to a chat he was invited to before he registered (009 AddDefaultUserRelationMessageHandler); new value.</summary>
        Inactive = 4,
        /// <summary>Another version's state of members that a room's creator or a member adds (006 ChatController Create/Invite); new value.</summary>
        Active = 5,
        /// <summary>Member who made the chat together with its owner (009 InviteContactsMessageHandler of another version); new value</summary>
        Creator = 6
    }
}
