namespace Storage.Server.Dal.Locks.Entities;

/// <summary>
/// Result row of a process and lock check.
/// </summary>
public sealed class ProcessCheckResult
{
    /// <summary>
    /// Key is a Guid while Id is a long, so the row carries two separate identifiers.
    /// </summary>
    public Guid Key { get; set; }

    public long Id { get; set; }

    public bool IsCoordinator { get; set; }

    public int Status { get; set; }
}
