// Stand-in for the outside library Bsa.Msa (not served by any package registry): gives each component whose
// constructor takes ISettings (the project's handlers and commands) its own settings from the "services"
// configuration, matched by the component's type.

using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using Bsa.Msa.Common;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Services.Settings;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Configuration;

namespace Bsa.Msa.Autofac;

/// <summary>
/// Adds, to every registration whose type has a constructor taking <see cref="ISettings"/>, a parameter that
/// supplies the handler or command entry naming that type (an empty one when the configuration has none).
/// Parameters given at resolve time come first.
/// </summary>
public sealed class SettingsModule : global::Autofac.Module
{
    protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry,
        IComponentRegistration registration)
    {
        var type = registration.Activator.LimitType;
        var takesSettings = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
            .Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(ISettings)));
        if (!takesSettings)
        {
            return;
        }

        registration.PipelineBuilding += (_, pipeline) => pipeline.Use(new SettingsMiddleware(type));
    }

    private sealed class SettingsMiddleware : IResolveMiddleware
    {
        private readonly Type _type;

        public SettingsMiddleware(Type type) => _type = type;

        public PipelinePhase Phase => PipelinePhase.ParameterSelection;

        public void Execute(ResolveRequestContext context, Action<ResolveRequestContext> next)
        {
            var parameter = new ResolvedParameter(
                (p, _) => p.ParameterType == typeof(ISettings),
                (_, c) => SettingsFor(_type, c));
            context.ChangeParameters(context.Parameters.Concat(new Parameter[] { parameter }));
            next(context);
        }

        private static ISettings SettingsFor(Type type, IComponentContext context)
        {
            var configuration = context.ResolveOptional<IConfiguration>() ?? MsaConfiguration.Current;
            var services = new ServicesSettings(configuration);
            return (ISettings)services.FindHandler(type)
                   ?? (ISettings)services.GetCommands().FirstOrDefault(x => x.IsFor(type))
                   ?? new MessageHandlerSettings(type.FullName, null);
        }
    }
}
