/*
 * Describes one process. The constructor fixes ProcessType, Hostname and Pid, while Key stays
 * settable; Id, StartedAt, Heartbeat, HeartbeatAge and Status are assigned afterwards through
 * setters.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Locks;

public sealed class ProcessInfo(Guid key, ProcessType processType, string hostname, int pid)
{
    public long     Id           { get; set; }
    public Guid     Key            { get; set; } = key;
    public ProcessType  ProcessType  { get; } = processType;
    public string   Hostname       { get; } = hostname;
    public int      Pid            { get; } = pid;
    public DateTime StartedAt      { get; set; }
    public DateTime Heartbeat      { get; set; }
    public TimeSpan HeartbeatAge   { get; set; }
    public ProcessStatus Status    { get; set; }
}
