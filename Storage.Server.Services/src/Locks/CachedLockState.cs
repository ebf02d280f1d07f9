/*
 * Lists the states of a cached lock entry; None is the default zero value.
 */
namespace Storage.Server.Services.Locks;

public enum CachedLockState
{
    None,
    Busy,
    Idle,
    Evicting
}
