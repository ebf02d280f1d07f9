namespace Storage.Server.Services.Locks;

/// <summary>
/// Answer of <see cref="ILockService.TryDeclareAsync"/>.
/// </summary>
public sealed class LockDeclareResult
{
    public LockDeclareResult(bool success)
    {
        Success = success;
    }

    /// <summary>This process holds the declared lock; false when another process holds it or it is not this process's turn.</summary>
    public bool Success { get; }
}
