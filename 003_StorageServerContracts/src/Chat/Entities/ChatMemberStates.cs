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
        ApprovedByUser = 3
    }
}
