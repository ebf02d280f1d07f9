namespace Storage.Server.Services.Messages;

/// <summary>
/// Distinguishes a call ended normally from one ended by timeout.
/// </summary>
public enum CallRequestStates {
    Call,
    EndCall,
    EndCallFromTimeOut,
    /// <summary>Users joined the call (009 SaveCallMembersMessageHandler of another version); new value.</summary>
    Accept = 3,
    /// <summary>Users left the call of the message's chat (009 SaveCallMembersMessageHandler); new value.</summary>
    Exit = 4,
    /// <summary>Calls left from another page, each with its own chat (009 SaveCallMembersMessageHandler); new value.</summary>
    ExitOtherPage = 5
}
