using System;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Locks;

namespace Storage.Server.Services.Impl.Locks;

/// <summary>
/// Coordination role of this process: the process type and the events raised as the role is
/// taken, held on each heartbeat tick, and lost.
/// </summary>
public sealed partial class ProcessRegistryService
{
    public ProcessType ProcessType => _processInfoParams.Type;

    /// <summary>Raised on each heartbeat tick while this process is the coordinator.</summary>
    public event Action Coordination;

    /// <summary>Raised when this process stops being the coordinator.</summary>
    public event Action LostCoordination;

    /// <summary>Raised when this process becomes the coordinator.</summary>
    public event Action StartCoordination;

    private void SetCoordinator(bool isCoordinator)
    {
        var wasCoordinator = _isCoordinator;
        _isCoordinator = isCoordinator;

        if (!wasCoordinator && isCoordinator)
        {
            _logger.LogInformation("Process {ProcessId} became coordinator", ProcessId);
            StartCoordination?.Invoke();
        }
        else if (wasCoordinator && !isCoordinator)
        {
            _logger.LogInformation("Process {ProcessId} lost coordination", ProcessId);
            LostCoordination?.Invoke();
        }
    }

    private void OnCoordination()
    {
        Coordination?.Invoke();
    }
}
