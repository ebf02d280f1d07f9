namespace Storage.Server.Services.Messages;

/// <summary>
/// Distinguishes a call ended normally from one ended by timeout.
/// </summary>
public enum CallRequestStates {
    Call,
    EndCall,
    EndCallFromTimeOut
}
