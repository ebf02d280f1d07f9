// Stand-in for the outside library Bsa.Msa (not served by any package registry): a unit of work the service
// runs (a message handler or a command), as listed by IServiceUnitController.GetUnits.

namespace Bsa.Msa.Common.Services.Sources;

/// <summary>Kind of a service unit.</summary>
public enum ServiceUnitKind
{
    /// <summary>A message handler listening on a queue.</summary>
    Service = 0,

    /// <summary>A scheduled command.</summary>
    Command = 1
}

/// <summary>One handler or command of the running service.</summary>
public sealed class ServiceUnit
{
    public ServiceUnit(ServiceUnitKind kind, string name, string subscriptionEndpoint, string messageType)
    {
        Kind = kind;
        Name = name;
        SubscriptionEndpoint = subscriptionEndpoint;
        MessageType = messageType;
    }

    public ServiceUnitKind Kind { get; }

    /// <summary>Handler or command type name.</summary>
    public string Name { get; }

    /// <summary>Queue a handler listens on; null for commands.</summary>
    public string SubscriptionEndpoint { get; }

    /// <summary>Message type a handler takes; null for commands.</summary>
    public string MessageType { get; }
}
