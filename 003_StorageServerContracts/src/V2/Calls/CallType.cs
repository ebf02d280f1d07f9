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
        VideoGroupCall
    }
}
