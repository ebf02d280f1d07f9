// Stand-in for the outside library Bsa.Msa (not served by any package registry): the connection under
// BusManager (its private "Bus" property), which the project's ResilientSingleRmqBus reconnects and which some
// controllers and handlers take to publish directly.

namespace Bsa.Msa.RabbitMq.Core.Interfaces;

/// <summary>The broker connection of a <see cref="BusManager"/>.</summary>
public interface ISimpleBus
{
    /// <summary>Whether the connection is open.</summary>
    bool IsConnected { get; }

    /// <summary>Whether the channel ("model") is open.</summary>
    bool IsModel { get; }

    /// <summary>Reopens the connection and channel; <paramref name="reason"/> is logged.</summary>
    void Reconnect(string reason);

    /// <summary>Hands the message to every handler of its type, as IBusManager.Publish does.</summary>
    void Publish<TMessage>(TMessage message) where TMessage : class;
}
