namespace Storage.Server.Contracts.V2.Calls
{
    /// <summary>
    /// Unknown is zero, the default for an unset value.
    /// </summary>
    public enum CallType
    {
        Unknown,
        Call,
        VideoCall,
        GroupCall,
        VideoGroupCall,
        /// <summary>Instant (ad hoc) call; another version's call types, mapped one to one by 010 Chats/CallRoomExtensions (ChatCallsManager, CallsController); new value.</summary>
        Instant = 5,
        /// <summary>Call in a lasting room (CallChatTypes.Rag); another version's call types, mapped one to one by 010 Chats/CallRoomExtensions (ChatCallsManager, CallsController); new value.</summary>
        Residue = 6,
        /// <summary>Instant audio call; another version's call types, mapped one to one by 010 Chats/CallRoomExtensions (ChatCallsManager, CallsController); new value.</summary>
        InstantAudio = 7,
        /// <summary>Audio call in a lasting room (CallChatTypes.RagAudio); another version's call types, mapped one to one by 010 Chats/CallRoomExtensions (ChatCallsManager, CallsController); new value.</summary>
        ResidueAudio = 8
    }
}
