// Stand-in for the outside library Bsa.Msa (not served by any package registry): the broker connection
// settings that SystemMonitoringService hands to AmqpQueueMonitor.

namespace Bsa.Msa.RabbitMq.Core.Settings;

/// <summary>Broker settings.</summary>
public interface IRabbitMqSettings
{
    /// <summary>Virtual host the queues live in ("/" by default).</summary>
    string VirtualHost { get; }
}
