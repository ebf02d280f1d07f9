/*
 * Exposes a process type and a Guid process id, plus four parameterless events that subscribers
 * attach to for registration resets and coordination changes.
 */
using System;
using Storage.Server.Contracts.Locks;

namespace Storage.Server.Services.Locks;

public interface IProcessRegistryService
{
    ProcessType ProcessType { get; }
    Guid ProcessId { get; }

    event Action RegistrationReset;
    event Action Coordination;
    event Action LostCoordination;
    event Action StartCoordination;
}
