// Stand-in for the outside library Bsa.Msa (not served by any package registry): the queue monitor that
// SystemMonitoringService builds from IRabbitMqSettings and a list of queue names. Here it reads the queues of
// the in-process brokers.

using Bsa.Msa.Common.Helpers;
using Bsa.Msa.RabbitMq.Core.Producing;
using Bsa.Msa.RabbitMq.Core.Settings;

namespace Bsa.Msa.RabbitMq.Core.Monitoring;

/// <summary>Reports the state of the named queues.</summary>
public sealed class AmqpQueueMonitor : IDisposable
{
    private readonly IRabbitMqSettings _settings;
    private readonly Func<IEnumerable<string>> _queueNames;
    private bool _disposed;

    public AmqpQueueMonitor(IRabbitMqSettings settings, Func<IEnumerable<string>> queueNames)
    {
        _settings = settings;
        _queueNames = queueNames ?? throw new ArgumentNullException(nameof(queueNames));
    }

    /// <summary>The given queue names plus the bus's own queue for each (its error queue), without repeats.</summary>
    public static IEnumerable<string> WithServiceQueues(IEnumerable<string> endpoints)
    {
        var names = (endpoints ?? Enumerable.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return names.Concat(names
                .Where(x => !x.EndsWith(EndpointNames.ErrorSuffix, StringComparison.Ordinal))
                .Select(EndpointNames.ErrorQueue))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The figures of every named queue, sorted as the query asks.</summary>
    public Task<IReadOnlyList<QueueInfo>> GetQueuesAsync(QueueQuery query, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        query ??= new QueueQuery();
        var brokers = InProcessBroker.Active;
        var virtualHost = _settings?.VirtualHost ?? "/";
        var queues = _queueNames()
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .Select(name =>
            {
                var consumers = brokers.SelectMany(ConsumersOf).Where(x => x.QueueName == name).ToList();
                var stored = brokers.Sum(x => x.StoredQueues.TryGetValue(name, out var count) ? count : 0);
                var ready = stored + consumers.Sum(x => x.Pending);
                var unacknowledged = consumers.Sum(x => x.InProgress);
                return new QueueInfo
                {
                    Name = name,
                    VirtualHost = virtualHost,
                    MessagesReady = ready,
                    MessagesUnacknowledged = unacknowledged,
                    Messages = ready + unacknowledged,
                    Consumers = consumers.Sum(x => x.Parallel)
                };
            });

        IEnumerable<QueueInfo> sorted = query.SortBy switch
        {
            QueueSortField.Name => query.Descending
                ? queues.OrderByDescending(x => x.Name, StringComparer.Ordinal)
                : queues.OrderBy(x => x.Name, StringComparer.Ordinal),
            QueueSortField.Consumers => query.Descending
                ? queues.OrderByDescending(x => x.Consumers)
                : queues.OrderBy(x => x.Consumers),
            _ => query.Descending ? queues.OrderByDescending(x => x.Messages) : queues.OrderBy(x => x.Messages)
        };

        return Task.FromResult<IReadOnlyList<QueueInfo>>(sorted.ToList());
    }

    public void Dispose() => _disposed = true;

    private static IEnumerable<QueueConsumer> ConsumersOf(InProcessBroker broker)
    {
        try
        {
            return broker.AllConsumers;
        }
        catch (ObjectDisposedException)
        {
            // The broker closed after it was listed.
            return Array.Empty<QueueConsumer>();
        }
    }
}
