/*
 * Kind of process being tracked, with zero as None.
 */
namespace Storage.Server.Contracts.Locks;

public enum ProcessType
{
    None = 0,

    Processing = 1,
    
    Api = 2
}
