namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Outcome flags of a lock release.
/// </summary>
public sealed class ReleaseResult
{
    /// <summary>
    /// When Success is false, Message is where the reason is reported.
    /// </summary>
    public bool Success { get; set; }

    public string Message { get; set; } = null!;
}
