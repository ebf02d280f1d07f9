/*
 * Captures the current process at construction: the given type, a host string such as "Unix:
 * host1" built from the OS platform and machine name, and the process id.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Locks;

public sealed class ProcessInfoParams
{
    public ProcessInfoParams(ProcessType type)
    {
        Type = type;
        Hostname = $"{Environment.OSVersion.Platform}: {Environment.MachineName}";
        Pid = Environment.ProcessId;
    }

    public ProcessType Type { get; }
    public string Hostname { get; }
    public int Pid { get; }
}
