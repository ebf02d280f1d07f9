/*
 * Liveness state of a tracked process, with zero as None.
 */
namespace Storage.Server.Contracts.Locks;

public enum ProcessStatus
{
    None = 0,

    Active = 1,

    Stale = 2,

    Dead = 3
}
