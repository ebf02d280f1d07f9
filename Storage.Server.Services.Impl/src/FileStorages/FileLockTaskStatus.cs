/*
 * Three-stage state of a file lock task: None, Start and End.
 */
namespace Storage.Server.Services.Impl.FileStorages;

public enum FileLockTaskStatus
{
    None,

    Start,

    End
}
