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
        VideoGroupCall,
        /// <summary>Instant (ad hoc) call; another version's call types, mapped one to one by 010 Chats/CallRoomExtensions (ChatCallsManager, CallsController); new value.</summary>
        Instant = 4,
        /// <summary>Call in a lasting room (CallType.Residue); another version's call types, mapped one to one by 010 Chats/CallRoomExtensions (ChatCallsManager, CallsController); new value.</summary>
        Rag = 5,
        /// <summary>Instant audio call; another version's call types, mapped one to one by 010 Chats/CallRoomExtensions (ChatCallsManager, CallsController); new value.</summary>
        InstantAudio = 6,
        /// <summary>Audio call in a lasting room (CallType.ResidueAudio); another version's call types, mapped one to one by 010 Chats/CallRoomExtensions (ChatCallsManager, CallsController); new value.</summary>
        RagAudio = 7
    }
}
