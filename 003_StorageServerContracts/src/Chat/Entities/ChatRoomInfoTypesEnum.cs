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
        VideoBroadCast
    }
}
