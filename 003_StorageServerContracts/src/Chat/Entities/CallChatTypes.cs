namespace Storage.Server.Contracts.Chat.Entities
{
    /// <summary>
    /// Call kinds. The names match the call members of ChatRoomInfoTypesEnum and
    /// PushNotificationType.
    /// </summary>
    public enum CallChatTypes
    {
        Call,
        GroupCall,
        VideoCall,
        VideoGroupCall
    }
}
