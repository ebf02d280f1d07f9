namespace Storage.Server.Contracts.Chat.Entities
{
    /// <summary>
    /// Room kinds, implicitly numbered from 0 (Private). ChatRoomInfoTypes.Get also accepts these
    /// numbers as strings, so order matters.
    /// </summary>
    public enum ChatRoomInfoTypesEnum
    {
        Private,
        Group,
        Public,
        Channel,
        PrivChannel,
        Person,
        PersonSec,
        Call,
        GroupCall,
        BroadCast,
        VideoCall,
        VideoGroupCall,
        VideoBroadCast,
        /// <summary>Room of system notifications between two members; from another version's 006 ChatController.Create (checked like a personal room); new value.</summary>
        Notifications = 13
    }
}
