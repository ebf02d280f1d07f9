/*
 * Describes one running process: type, hostname and pid are fixed at construction, while id, key,
 * start time, heartbeat, heartbeat age and status stay settable for later updates.
 */
using System;

namespace Storage.Server.Contracts.Locks;

public sealed class ProcessInfo
{
    public ProcessInfo(Guid key, ProcessType processType, string hostname, int pid)
    {
        this.Key = key;
        this.ProcessType = processType;
        this.Hostname = hostname;
        this.Pid = pid;
    }

    public long Id { get; set; }

    public Guid Key { get; set; }
    
    public ProcessType ProcessType { get; }

    public string Hostname { get; }

    public int Pid { get; }
    
    public DateTime StartedAt { get; set; }

    public DateTime Heartbeat { get; set; }

    public TimeSpan HeartbeatAge { get; set; } 

    public ProcessStatus Status { get; set; }
}
