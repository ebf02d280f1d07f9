// Stand-in for the outside library Bsa.Msa (not served by any package registry): the Autofac installer that
// the project's CommonContainerInstaller calls (AutofacContainerInstaller.InstallServices) to register the bus.

using Autofac;
using Bsa.Msa.Common;
using Bsa.Msa.Common.Services;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.Interfaces;
using Bsa.Msa.RabbitMq.Core;
using Bsa.Msa.RabbitMq.Core.Configuration;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Bsa.Msa.RabbitMq.Core.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Bsa.Msa.Autofac;

/// <summary>Registers the bus and its parts in an Autofac container.</summary>
public static class AutofacContainerInstaller
{
    private const string InstalledKey = "Bsa.Msa.Autofac.Installed";

    /// <summary>
    /// Registers: the bus (<see cref="BusManager"/> as IBusManager and ISingleRmqBus, one per container) and
    /// its connection (ISimpleBus), the broker settings, the unit manager, a hosted service that subscribes the
    /// container's message handlers at start, the command scheduler, and the module that gives every component
    /// taking ISettings its settings from the "services" configuration. When the container holds an
    /// IConfiguration (the host's), the library's settings types read it.
    /// </summary>
    public static void InstallServices(ContainerBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // A second call on the same builder (the host and the project's CommonContainerInstaller both install the
        // bus) adds nothing: one bus, one set of hosted services, so no command is scheduled twice.
        if (!builder.Properties.TryAdd(InstalledKey, true))
        {
            return;
        }

        builder.RegisterModule<SettingsModule>();

        builder.RegisterType<BusManager>()
            .AsSelf()
            .As<IBusManager>()
            .As<ISingleRmqBus>()
            .SingleInstance();
        // The connection under the bus, for code that publishes through it directly; it closes with the bus.
        builder.Register<ISimpleBus>(c => c.Resolve<BusManager>().Broker).ExternallyOwned().SingleInstance();

        builder.RegisterType<RabbitMqSettings>().As<IRabbitMqSettings>().SingleInstance();
        builder.RegisterType<ServiceUnitManager>()
            .As<IServiceUnitManager>()
            .As<IServiceUnitController>()
            .SingleInstance();

        builder.RegisterType<BusHostedService>().As<IHostedService>().SingleInstance();
        builder.RegisterType<CommandScheduler>().AsSelf().As<IHostedService>().SingleInstance();

        builder.RegisterBuildCallback(scope =>
        {
            if (scope.TryResolve<IConfiguration>(out var configuration))
            {
                MsaConfiguration.Use(configuration);
            }
        });
    }
}
