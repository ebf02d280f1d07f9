// Stand-in for the outside library Bsa.Msa (not served by any package registry): lists the handlers the
// in-process bus subscribed and the commands the configuration schedules.

using Autofac;
using Bsa.Msa.Common.Services.Interfaces;
using Bsa.Msa.Common.Services.Settings;
using Bsa.Msa.Common.Services.Sources;
using Bsa.Msa.RabbitMq.Core;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Configuration;

namespace Bsa.Msa.Common.Services;

/// <summary>The service's units: one per subscribed handler and one per configured command.</summary>
public sealed class ServiceUnitManager : IServiceUnitController
{
    private readonly IBusManager _busManager;
    private readonly IConfiguration _configuration;

    public ServiceUnitManager(IBusManager busManager, ILifetimeScope scope)
    {
        _busManager = busManager;
        _configuration = scope.ResolveOptional<IConfiguration>() ?? MsaConfiguration.Current;
    }

    public IReadOnlyList<ServiceUnit> GetUnits()
    {
        var units = new List<ServiceUnit>();
        if (_busManager is BusManager busManager)
        {
            units.AddRange(busManager.Broker.Consumers.Select(x =>
                new ServiceUnit(ServiceUnitKind.Service, x.Name, x.QueueName, x.MessageType.FullName)));
        }

        units.AddRange(new ServicesSettings(_configuration).GetCommands()
            .Select(x => new ServiceUnit(ServiceUnitKind.Command, x.Type, null, null)));
        return units;
    }
}
