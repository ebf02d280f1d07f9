// Stand-in for the outside library Bsa.Msa (not served by any package registry): queue figures and the query
// for them, as SystemMonitoringService reads and sorts them.

namespace Bsa.Msa.RabbitMq.Core.Monitoring;

/// <summary>The state of one queue.</summary>
public sealed class QueueInfo
{
    public string Name { get; set; }

    public string VirtualHost { get; set; }

    /// <summary>Ready plus unacknowledged messages.</summary>
    public int Messages { get; set; }

    /// <summary>Messages waiting for a consumer.</summary>
    public int MessagesReady { get; set; }

    /// <summary>Messages being handled now.</summary>
    public int MessagesUnacknowledged { get; set; }

    /// <summary>Consumers (handler workers) on the queue.</summary>
    public int Consumers { get; set; }
}

/// <summary>What to sort queues by.</summary>
public enum QueueSortField
{
    Messages = 0,
    Name = 1,
    Consumers = 2
}

/// <summary>How to list queues.</summary>
public sealed class QueueQuery
{
    public QueueSortField SortBy { get; set; }

    public bool Descending { get; set; }
}
