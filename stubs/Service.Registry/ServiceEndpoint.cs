// Stand-in for the outside library Service.Registry (not served by any package registry): a node of a service
// as the registry lists it. Used by the stand-in's ServiceRegistryFactory.

namespace Service.Registry;

/// <summary>How a service node is reached.</summary>
public enum ServiceProtocol
{
    Rest = 0,
    Tcp = 1
}

/// <summary>One node of a service: its name, protocol and address.</summary>
public sealed class ServiceEndpoint
{
    public ServiceEndpoint(string serviceName, ServiceProtocol protocol, string address)
    {
        ServiceName = serviceName;
        Protocol = protocol;
        Address = address;
    }

    public string ServiceName { get; }

    public ServiceProtocol Protocol { get; }

    /// <summary>URL (REST) or host:port (TCP); null for the node that runs in this process.</summary>
    public string Address { get; }

    public override string ToString() => $"{ServiceName} {Protocol} {Address ?? "in-process"}";
}
