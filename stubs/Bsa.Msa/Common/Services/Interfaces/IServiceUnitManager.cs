// Stand-in for the outside library Bsa.Msa (not served by any package registry): the manager of the service's
// units, which SystemMonitoringService asks (as IServiceUnitController) for the queues it listens on.

using Bsa.Msa.Common.Services.Sources;

namespace Bsa.Msa.Common.Services.Interfaces;

/// <summary>Manager of the service's handlers and commands.</summary>
public interface IServiceUnitManager
{
}

/// <summary>A unit manager that can list its units.</summary>
public interface IServiceUnitController : IServiceUnitManager
{
    IReadOnlyList<ServiceUnit> GetUnits();
}
