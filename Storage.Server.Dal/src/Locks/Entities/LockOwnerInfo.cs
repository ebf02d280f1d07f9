/*
 * Holds a lock owner's integer type and two optional text values.
 */
namespace Storage.Server.Dal.Locks.Entities;

public sealed class LockOwnerInfo
{
    public int OwnerType { get; set; }

    public string? OwnerId { get; set; }

    public string? OwnerInfo { get; set; }
}
