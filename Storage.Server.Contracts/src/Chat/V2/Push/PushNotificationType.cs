/*
 * Push notification kinds: message pushes, call kinds, and system notices about group membership,
 * names and avatars; numbering runs from Unknown at 0 to SystemUserLeftGroup at 16.
 */
namespace Storage.Server.Contracts.Chat.V2.Push
{
    public enum PushNotificationType
    {
        Unknown = 0,

        PeerToPeerMessage = 1,

        PeerToGroupMessage,

        Call,

        VideoCall,

        GroupCall,

        VideoGroupCall,

        SystemUserAddedUserToGroup,

        SystemUserRemovedUserFromGroup,

        SystemYoureBeenAddedToGroup,

        SystemYouHaveBeenDeletedFromGroup,

        SystemUserJoinedtoGroupByInviteLink,

        SystemUserAddedGroupName,

        SystemUserChangedGroupName,

        SystemUserAddedGroupAvatar,

        SystemUserChangedGroupAvatar,

        SystemUserLeftGroup
    }
}
