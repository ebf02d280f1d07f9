// Stand-in for the outside library Bsa.Msa (not served by any package registry): the bus that retries after a
// broker failure; the project implements it (ResilientSingleRmqBus) over IBusManager.

namespace Bsa.Msa.RabbitMq.Core.Interfaces;

/// <summary>A shared bus that reconnects and retries once when the broker fails.</summary>
public interface IResilientSingleRmqBus : ISingleRmqBus
{
}
