// Stand-in for the outside library Service.Registry (not served by any package registry): the registry reads the
// service nodes from the program configuration and builds a client for each; a service with no nodes listed
// gets one client that runs in this process.

using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace Service.Registry.Common;

/// <summary>
/// Reads nodes from the "serviceRegistry" section:
/// <code>
/// "serviceRegistry": { "ISearchService": { "rest": [ "http://localhost:9200" ] },
///                      "ITcpFolderStorageService": { "tcp": [ "localhost:7000" ] } }
/// </code>
/// A service is looked up by the name given, else by its interface's name (with or without the leading "I").
/// A client is made with the implementation's constructor taking the address (one string), else its
/// parameterless one. With no node listed, one client is made with the parameterless constructor (a client
/// running in this process), or with the address constructor given null.
/// </summary>
public sealed class ServiceRegistryFactory : IServiceRegistryFactory
{
    public const string SectionName = "serviceRegistry";

    private readonly IConfiguration _configuration;
    private int _tcpTurn;

    public ServiceRegistryFactory()
        : this(null)
    {
    }

    public ServiceRegistryFactory(IConfiguration configuration)
    {
        _configuration = configuration ?? DefaultConfiguration();
    }

    public List<TInterface> CreateAllRest<TInterface, TImplementation>(string serviceName = null)
        where TImplementation : class, TInterface
    {
        var endpoints = GetEndpoints(typeof(TInterface), serviceName, ServiceProtocol.Rest);
        if (endpoints.Count == 0)
        {
            return new List<TInterface> { Create<TImplementation>(null) };
        }

        return endpoints.Select(x => (TInterface)Create<TImplementation>(x.Address)).ToList();
    }

    public TInterface CreateTcp<TInterface, TImplementation>(string serviceName = null)
        where TImplementation : class, TInterface
    {
        var endpoints = GetEndpoints(typeof(TInterface), serviceName, ServiceProtocol.Tcp);
        if (endpoints.Count == 0)
        {
            return Create<TImplementation>(null);
        }

        var index = (int)((uint)Interlocked.Increment(ref _tcpTurn) % (uint)endpoints.Count);
        return Create<TImplementation>(endpoints[index].Address);
    }

    /// <summary>The nodes listed for the service and protocol.</summary>
    public IReadOnlyList<ServiceEndpoint> GetEndpoints(Type serviceInterface, string serviceName, ServiceProtocol protocol)
    {
        var registry = _configuration.GetSection(SectionName);
        var names = new List<string>();
        if (!string.IsNullOrWhiteSpace(serviceName))
        {
            names.Add(serviceName);
        }

        names.Add(serviceInterface.Name);
        if (serviceInterface.IsInterface && serviceInterface.Name.Length > 1 && serviceInterface.Name[0] == 'I')
        {
            names.Add(serviceInterface.Name.Substring(1));
        }

        var key = protocol == ServiceProtocol.Rest ? "rest" : "tcp";
        foreach (var name in names)
        {
            var section = registry.GetSection(name);
            if (!section.Exists())
            {
                continue;
            }

            var addresses = section.GetSection(key).GetChildren().Select(x => x.Value)
                .Concat(new[] { section.GetSection(key).Value })
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return addresses.Select(x => new ServiceEndpoint(name, protocol, x)).ToList();
        }

        return Array.Empty<ServiceEndpoint>();
    }

    private static TImplementation Create<TImplementation>(string address)
        where TImplementation : class
    {
        var type = typeof(TImplementation);
        var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
        var byAddress = constructors.FirstOrDefault(c =>
        {
            var parameters = c.GetParameters();
            return parameters.Length == 1 && parameters[0].ParameterType == typeof(string);
        });
        var parameterless = constructors.FirstOrDefault(c => c.GetParameters().Length == 0);

        if (address == null && parameterless != null)
        {
            return (TImplementation)parameterless.Invoke(null);
        }

        if (byAddress != null)
        {
            return (TImplementation)byAddress.Invoke(new object[] { address });
        }

        if (parameterless != null)
        {
            return (TImplementation)parameterless.Invoke(null);
        }

        throw new InvalidOperationException(
            $"{type.FullName} has no public constructor taking an address (string) or nothing.");
    }

    private static IConfiguration DefaultConfiguration()
    {
        var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                          ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        var builder = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);
        if (!string.IsNullOrEmpty(environment))
        {
            builder.AddJsonFile($"appsettings.{environment}.json", optional: true, reloadOnChange: false);
        }

        return builder.AddEnvironmentVariables().Build();
    }
}
