/*
 * Captures the current process's identity when constructed.
 */
using System;

namespace Storage.Server.Contracts.Locks;

public sealed class ProcessInfoParams
{
    public ProcessInfoParams(ProcessType type)
    {
        this.Type = type;
        // Joins the platform enum name and the machine name, giving for example "Unix: node1".
        this.Hostname = $"{Environment.OSVersion.Platform}: {Environment.MachineName}";
        this.Pid = Environment.ProcessId;
    }
    
    public ProcessType Type { get; }
    
    public string Hostname { get; }
    
    public int Pid { get; }
}
