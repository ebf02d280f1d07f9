// Stand-in for the outside library Service.Registry (not served by any package registry): the factory the
// project's services call (CreateAllRest, CreateTcp) to get clients for the nodes of a service.

namespace Service.Registry.Common;

/// <summary>Creates clients for the registered nodes of a service.</summary>
public interface IServiceRegistryFactory
{
    /// <summary>
    /// One <typeparamref name="TImplementation"/> per REST node of the service (by default the one named after
    /// <typeparamref name="TInterface"/>).
    /// </summary>
    List<TInterface> CreateAllRest<TInterface, TImplementation>(string serviceName = null)
        where TImplementation : class, TInterface;

    /// <summary>A <typeparamref name="TImplementation"/> for one TCP node of the service (nodes taken in turn).</summary>
    TInterface CreateTcp<TInterface, TImplementation>(string serviceName = null)
        where TImplementation : class, TInterface;
}
