using System.Reflection;
using Autofac;
using Autofac.Core;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Hosting;
using Storage.HostBase;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Storage.Server.Tests.Host;

/// <summary>Alone, as the start sets the static RepositoryLoad.IsMs that other hosts read while they are built.</summary>
[CollectionDefinition(nameof(ContainerTests), DisableParallelization = true)]
public class ContainerTestsCollection;

[Collection(nameof(ContainerTests))]
public class ContainerTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;

    public ContainerTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// Walks what every mapped controller of 006 takes, and what the registered classes behind it take, through the
    /// program's container: a service that nothing registers while a class of the build implements it is a missing
    /// registration, and so is one whose class is out of the build. Every controller resolves. On mssql (no SQL Server
    /// runs here) the program is built but not started, as its hosted services read the database when they are made:
    /// the walk covers the hosted services too, and nothing is made.
    /// </summary>
    [Theory]
    [InlineData("postgre")]
    [InlineData("mssql")]
    public void EveryMappedControllerHasItsServicesRegistered(string dbType)
    {
        var msSql = dbType == "mssql" ? new MsSqlHostFactory() : null; // never started, so never stopped (a stop of an unstarted host throws)
        WebApplicationFactory<Program> factory = msSql ?? (WebApplicationFactory<Program>)_factory;
        var feature = new ControllerFeature();
        factory.Services.GetRequiredService<ApplicationPartManager>().PopulateFeature(feature);
        var controllers = feature.Controllers.Select(x => x.AsType())
            .Where(x => x.Assembly.GetName().Name == "Storage.Server.Controllers")
            .ToList();
        Assert.NotEmpty(controllers);

        var scope = factory.Services.GetRequiredService<ILifetimeScope>();
        Assert.Equal(msSql != null, RepositoryLoad.IsMs);
        var hostedServices = scope.ComponentRegistry.RegistrationsFor(new TypedService(typeof(IHostedService))).Select(x => x.Activator.LimitType).ToList();
        Assert.NotEmpty(hostedServices);
        var implementations = AppDomain.CurrentDomain.GetAssemblies()
            .Where(x => !x.IsDynamic && x.GetName().Name!.StartsWith("Storage.", StringComparison.Ordinal))
            .SelectMany(LoadableTypes)
            .Where(x => x.IsClass && !x.IsAbstract)
            .ToList();

        var missingRegistrations = new SortedSet<string>();
        var notInBuild = new SortedDictionary<string, SortedSet<string>>();
        var resolved = 0;
        foreach (var controller in controllers.Concat(hostedServices))
        {
            var unregistered = new HashSet<(Type Service, Type Consumer)>();
            Walk(scope, controller, new HashSet<Type>(), unregistered);
            foreach (var (service, consumer) in unregistered)
            {
                var implementation = implementations.FirstOrDefault(x => x != consumer && service.IsAssignableFrom(x));
                if (implementation != null)
                {
                    missingRegistrations.Add($"{service.FullName} (for {consumer.Name}; built class {implementation.FullName})");
                    continue;
                }

                if (!notInBuild.TryGetValue(service.FullName!, out var controllersOfService))
                {
                    notInBuild[service.FullName!] = controllersOfService = new SortedSet<string>();
                }

                controllersOfService.Add(controller.Name);
            }

            if (unregistered.Count == 0 && msSql == null && controllers.Contains(controller))
            {
                using var requestScope = factory.Services.CreateScope();
                ActivatorUtilities.CreateInstance(requestScope.ServiceProvider, controller);
                resolved++;
            }
        }

        Assert.True(missingRegistrations.Count == 0 && notInBuild.Count == 0,
            "Services with a built class but no registration:\n" + string.Join("\n", missingRegistrations)
            + $"\n\n{resolved} of {controllers.Count} controllers resolve; services whose class is out of the build:\n"
            + string.Join("\n", notInBuild.Select(x => $"{x.Key}: {x.Value.Count} controllers")));
        Assert.Equal(msSql == null ? controllers.Count : 0, resolved);
    }

    /// <summary>The program on SQL Server (part 011), built but not started.</summary>
    private sealed class MsSqlHostFactory : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder) =>
            builder.UseSetting("AppConfig:DbType", "mssql").UseSetting("ChatServer:Port", "0");

        protected override IHost CreateHost(IHostBuilder builder) => builder.Build();
    }

    /// <summary>Collects the services that <paramref name="type"/>'s widest constructor takes and nothing registers, recursively.</summary>
    private static void Walk(ILifetimeScope scope, Type type, HashSet<Type> seen, HashSet<(Type Service, Type Consumer)> unregistered)
    {
        if (!seen.Add(type))
        {
            return;
        }

        var constructor = type.GetConstructors().OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
        foreach (var parameter in constructor?.GetParameters() ?? Array.Empty<ParameterInfo>())
        {
            var service = parameter.ParameterType;
            if (parameter.HasDefaultValue || service.IsPrimitive || service == typeof(string) || service.IsValueType
                || (service.IsGenericType && service.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                || service.FullName?.StartsWith("Autofac.", StringComparison.Ordinal) == true)
            {
                continue;
            }

            if (!scope.ComponentRegistry.TryGetRegistration(new TypedService(service), out var registration))
            {
                unregistered.Add((service, type));
                continue;
            }

            var implementation = registration.Activator.LimitType;
            if (implementation.Assembly.GetName().Name!.StartsWith("Storage.", StringComparison.Ordinal))
            {
                Walk(scope, implementation, seen, unregistered);
            }
        }
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            return exception.Types.Where(x => x != null)!;
        }
    }
}
