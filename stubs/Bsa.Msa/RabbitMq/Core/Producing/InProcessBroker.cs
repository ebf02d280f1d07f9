// Stand-in for the outside library Bsa.Msa (not served by any package registry): the broker behind BusManager,
// kept in this process. It subscribes every IMessageHandler<T> that the Autofac container holds, routes
// published and sent messages to them (off the caller's thread), and keeps named queues for messages that no
// handler takes.

using System.Collections.Concurrent;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Services.Settings;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Bsa.Msa.RabbitMq.Core.Message;
using Bsa.Msa.RabbitMq.Core.Models;
using Bsa.Msa.RabbitMq.Publisher;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Bsa.Msa.RabbitMq.Core.Producing;

/// <summary>
/// The in-process broker. Its consumers are made, on first use, from the container's registrations of
/// <see cref="IMessageHandler{TMessage}"/>: one consumer per handler and message type, listening on the
/// handler's queue (see <see cref="EndpointNames.ForHandler"/>) with the handler's settings from the
/// "services" configuration. Each message is handled in a lifetime scope of its own.
/// </summary>
public sealed class InProcessBroker : ISimpleBus, IDisposable
{
    private static readonly List<WeakReference<InProcessBroker>> LiveBrokers = new();
    private static readonly MethodInfo InvokeHandlerMethod =
        typeof(InProcessBroker).GetMethod(nameof(InvokeHandler), BindingFlags.NonPublic | BindingFlags.Static);

    private readonly ILifetimeScope _scope;
    private readonly IConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly object _sync = new();
    private readonly ConcurrentDictionary<string, BrokerQueue> _queues = new(StringComparer.Ordinal);
    private readonly List<QueueConsumer> _responders = new();
    private readonly bool _copyMessages;
    private List<QueueConsumer> _consumers;
    private int _roundRobin;
    private bool _open = true;

    public InProcessBroker(ILifetimeScope scope, IConfiguration configuration, ILoggerFactory loggerFactory)
    {
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _configuration = configuration ?? Common.MsaConfiguration.Current;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = _loggerFactory.CreateLogger("Bsa.Msa.Bus");
        // "bus:copyMessages": false hands the published object itself to the handlers.
        _copyMessages = !string.Equals(_configuration["bus:copyMessages"], "false", StringComparison.OrdinalIgnoreCase);
        lock (LiveBrokers)
        {
            LiveBrokers.RemoveAll(x => !x.TryGetTarget(out _));
            LiveBrokers.Add(new WeakReference<InProcessBroker>(this));
        }
    }

    /// <summary>The brokers of this process that are open (read by the queue monitor).</summary>
    public static IReadOnlyList<InProcessBroker> Active
    {
        get
        {
            lock (LiveBrokers)
            {
                return LiveBrokers
                    .Select(x => x.TryGetTarget(out var broker) ? broker : null)
                    .Where(x => x is { IsConnected: true })
                    .ToList();
            }
        }
    }

    public bool IsConnected
    {
        get
        {
            lock (_sync)
            {
                return _open;
            }
        }
    }

    public bool IsModel
    {
        get
        {
            lock (_sync)
            {
                return _open && _consumers != null;
            }
        }
    }

    /// <summary>The handler consumers (made on first use).</summary>
    public IReadOnlyList<QueueConsumer> Consumers => EnsureConsumers();

    /// <summary>Consumers of handlers and responders.</summary>
    public IReadOnlyList<QueueConsumer> AllConsumers
    {
        get
        {
            var consumers = EnsureConsumers();
            lock (_sync)
            {
                return consumers.Concat(_responders).ToList();
            }
        }
    }

    /// <summary>Names and sizes of the queues holding messages that no handler took.</summary>
    public IReadOnlyDictionary<string, int> StoredQueues => _queues.ToDictionary(x => x.Key, x => x.Value.Count);

    /// <summary>Subscribes the container's handlers now (otherwise done on first use).</summary>
    public void Start()
    {
        var consumers = EnsureConsumers();
        foreach (var consumer in consumers)
        {
            _logger.LogInformation("Handler {Handler} subscribed to {Queue} for {MessageType}", consumer.Name,
                consumer.QueueName, consumer.MessageType.FullName);
        }
    }

    public void Reconnect(string reason)
    {
        _logger.LogWarning("Bus reconnect: {Reason}", reason);
        List<QueueConsumer> old;
        lock (_sync)
        {
            _open = true;
            old = _consumers;
            _consumers = null;
        }

        // Messages still waiting at stopped consumers are lost, as on a broken channel.
        old?.ForEach(x => x.Dispose());
        EnsureConsumers();
    }

    /// <summary>Hands the message to every consumer of its type (and its responders).</summary>
    public void Publish<TMessage>(TMessage message) where TMessage : class => Publish(message, typeof(TMessage));

    /// <summary>Hands the message to every consumer of its type (and its responders).</summary>
    public void Publish(object message, Type declaredType, int? ttl = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        var targets = ConsumersFor(message.GetType(), declaredType);
        if (targets.Count == 0)
        {
            _logger.LogDebug("No handler for {MessageType}, message dropped", message.GetType().FullName);
            return;
        }

        foreach (var consumer in targets)
        {
            Deliver(consumer, message, ttl);
        }
    }

    /// <summary>
    /// Sends without a queue name: to the consumers of the message type; kept in the type's default queue when
    /// there are none.
    /// </summary>
    public void Send(object message, Type declaredType, int? ttl)
    {
        ArgumentNullException.ThrowIfNull(message);
        var targets = ConsumersFor(message.GetType(), declaredType);
        if (targets.Count == 0)
        {
            Store(EndpointNames.ForMessage(declaredType ?? message.GetType()), message, ttl, autoDelete: false);
            return;
        }

        foreach (var consumer in targets)
        {
            Deliver(consumer, message, ttl);
        }
    }

    /// <summary>
    /// Sends to one queue: to one of the consumers listening on it (in turn), else kept in the queue until it
    /// is read.
    /// </summary>
    public void Send(string queueName, object message, int? ttl, bool autoDelete)
    {
        ArgumentException.ThrowIfNullOrEmpty(queueName);
        ArgumentNullException.ThrowIfNull(message);
        var listeners = AllConsumers.Where(x => x.QueueName == queueName && !x.IsStopped).ToList();
        if (listeners.Count == 0)
        {
            Store(queueName, message, ttl, autoDelete);
            return;
        }

        var index = (int)((uint)Interlocked.Increment(ref _roundRobin) % (uint)listeners.Count);
        Deliver(listeners[index], message, ttl);
    }

    /// <summary>Whether some consumer listens on, or some stored queue is named, <paramref name="queueName"/>.</summary>
    public bool HasQueue(string queueName) =>
        !string.IsNullOrEmpty(queueName)
        && (_queues.ContainsKey(queueName) || AllConsumers.Any(x => x.QueueName == queueName));

    /// <summary>Takes up to <paramref name="limit"/> stored messages of the queue, as <typeparamref name="TMessage"/>.</summary>
    public List<TMessage> Take<TMessage>(string queueName, int limit)
    {
        var result = new List<TMessage>();
        if (string.IsNullOrEmpty(queueName) || !_queues.TryGetValue(queueName, out var queue))
        {
            return result;
        }

        while ((limit <= 0 || result.Count < limit) && queue.TryDequeue(out var envelope))
        {
            result.Add(MessageCopier.As<TMessage>(envelope.Body));
        }

        if (queue.AutoDelete && queue.Count == 0)
        {
            _queues.TryRemove(new KeyValuePair<string, BrokerQueue>(queueName, queue));
        }

        return result;
    }

    /// <summary>Drops the messages waiting in the queue and at its consumers; returns how many.</summary>
    public int Purge(string queueName)
    {
        if (string.IsNullOrEmpty(queueName))
        {
            return 0;
        }

        var count = _queues.TryGetValue(queueName, out var queue) ? queue.Purge() : 0;
        count += AllConsumers.Where(x => x.QueueName == queueName).Sum(x => x.Purge());
        _logger.LogInformation("Queue {Queue} purged, {Count} messages dropped", queueName, count);
        return count;
    }

    /// <summary>Removes the queue and its messages; returns how many messages went with it.</summary>
    public int Delete(string queueName)
    {
        if (string.IsNullOrEmpty(queueName))
        {
            return 0;
        }

        var count = _queues.TryRemove(queueName, out var queue) ? queue.Purge() : 0;
        count += AllConsumers.Where(x => x.QueueName == queueName).Sum(x => x.Purge());
        _logger.LogInformation("Queue {Queue} deleted, {Count} messages dropped", queueName, count);
        return count;
    }

    /// <summary>Adds a responder: a consumer that answers <typeparamref name="TRequest"/> and publishes the answer.</summary>
    public IDisposable AddResponder<TRequest, TResponse>(Func<TRequest, TResponse> responder, string queueName)
        where TRequest : class
        where TResponse : class
    {
        ArgumentNullException.ThrowIfNull(responder);
        var name = "Responder<" + typeof(TRequest).Name + "," + typeof(TResponse).Name + ">";
        var consumer = new QueueConsumer(queueName ?? EndpointNames.ForMessage(typeof(TRequest)), typeof(TRequest), name,
            message =>
            {
                var response = responder((TRequest)message);
                if (response != null)
                {
                    Publish(response, typeof(TResponse));
                }
            },
            retryCount: 0, retryDelay: TimeSpan.Zero, parallel: 1, DeadLetter, _loggerFactory.CreateLogger(name));
        lock (_sync)
        {
            _responders.Add(consumer);
        }

        return new Subscription(() =>
        {
            lock (_sync)
            {
                _responders.Remove(consumer);
            }

            consumer.Dispose();
        });
    }

    /// <summary>Whether no consumer has a message waiting or in hand (always true once the broker is closed).</summary>
    public bool IsIdle => !IsConnected || AllConsumers.All(x => x.Pending == 0 && x.InProgress == 0);

    public void Dispose()
    {
        List<QueueConsumer> consumers;
        lock (_sync)
        {
            if (!_open)
            {
                return;
            }

            _open = false;
            consumers = (_consumers ?? new List<QueueConsumer>()).Concat(_responders).ToList();
            _consumers = null;
            _responders.Clear();
        }

        consumers.ForEach(x => x.Dispose());
    }

    private void Deliver(QueueConsumer consumer, object message, int? ttl)
    {
        var body = _copyMessages ? MessageCopier.Copy(message, consumer.MessageType) : message;
        if (!consumer.Enqueue(new MessageEnvelope(body, consumer.QueueName, ttl)))
        {
            Store(consumer.QueueName, body, ttl, autoDelete: false);
        }
    }

    private void Store(string queueName, object message, int? ttl, bool autoDelete)
    {
        var body = _copyMessages ? MessageCopier.Copy(message, message.GetType()) : message;
        var queue = _queues.GetOrAdd(queueName, name => new BrokerQueue(name, autoDelete));
        var dropped = queue.Enqueue(new MessageEnvelope(body, queueName, ttl));
        _logger.LogDebug("{MessageType} kept in queue {Queue} ({Count} waiting)", message.GetType().Name, queueName,
            queue.Count);
        if (dropped > 0)
        {
            _logger.LogWarning("Queue {Queue} is full, {Dropped} oldest messages dropped", queueName, dropped);
        }
    }

    private void DeadLetter(QueueConsumer consumer, MessageEnvelope envelope)
    {
        var queueName = EndpointNames.ErrorQueue(consumer.QueueName);
        var queue = _queues.GetOrAdd(queueName, name => new BrokerQueue(name, autoDelete: false));
        queue.Enqueue(envelope);
    }

    private List<QueueConsumer> ConsumersFor(Type runtimeType, Type declaredType)
    {
        var consumers = AllConsumers;
        return consumers
            .Where(x => !x.IsStopped && (x.MessageType == runtimeType || x.MessageType == declaredType))
            .ToList();
    }

    private List<QueueConsumer> EnsureConsumers()
    {
        lock (_sync)
        {
            if (!_open)
            {
                throw new ObjectDisposedException(nameof(InProcessBroker), "The bus is closed.");
            }

            return _consumers ??= CreateConsumers();
        }
    }

    private List<QueueConsumer> CreateConsumers()
    {
        var servicesSettings = new ServicesSettings(_configuration);
        var consumers = new List<QueueConsumer>();
        var seen = new HashSet<(Guid, Type)>();
        foreach (var registration in _scope.ComponentRegistry.Registrations)
        {
            foreach (var service in registration.Services.OfType<TypedService>())
            {
                var serviceType = service.ServiceType;
                if (!serviceType.IsGenericType || serviceType.GetGenericTypeDefinition() != typeof(IMessageHandler<>)
                    || !seen.Add((registration.Id, serviceType)))
                {
                    continue;
                }

                var messageType = serviceType.GetGenericArguments()[0];
                var handlerType = registration.Activator.LimitType;
                var settings = servicesSettings.FindHandler(handlerType)
                               ?? new MessageHandlerSettings(handlerType.FullName, null);
                if (!settings.Enabled)
                {
                    _logger.LogInformation("Handler {Handler} is disabled in the configuration, not subscribed",
                        handlerType.FullName);
                    continue;
                }

                var queueName = EndpointNames.ForHandler(handlerType, messageType, settings.SubscriptionEndpoint);
                var registrationId = registration.Id;
                var handle = CreateHandle(service, registrationId, messageType, settings);
                consumers.Add(new QueueConsumer(queueName, messageType, handlerType.FullName, handle,
                    settings.GetAttIntValue("retryCount", 2),
                    TimeSpan.FromMilliseconds(settings.GetAttIntValue("retryDelay", 1000)),
                    settings.GetAttIntValue("parallel", 1),
                    DeadLetter, _loggerFactory.CreateLogger(handlerType.FullName ?? handlerType.Name)));
            }
        }

        return consumers;
    }

    private Action<object> CreateHandle(TypedService service, Guid registrationId, Type messageType, ISettings settings)
    {
        var invoke = (Action<object, object>)InvokeHandlerMethod.MakeGenericMethod(messageType)
            .CreateDelegate(typeof(Action<object, object>));
        return message =>
        {
            // Each message gets a scope of its own: the handler and what it depends on are made for it and
            // disposed after it.
            using var scope = _scope.BeginLifetimeScope();
            var serviceRegistration = scope.ComponentRegistry.ServiceRegistrationsFor(service)
                .FirstOrDefault(x => x.Registration.Id == registrationId);
            if (serviceRegistration.Registration == null)
            {
                throw new InvalidOperationException($"Handler registration for {service.ServiceType} is gone.");
            }

            var handler = scope.ResolveComponent(new ResolveRequest(service, serviceRegistration,
                new Parameter[] { new TypedParameter(typeof(ISettings), settings) }));
            invoke(handler, message);
        };
    }

    private static void InvokeHandler<TMessage>(object handler, object message) =>
        ((IMessageHandler<TMessage>)handler).Handle((TMessage)message);

    private sealed class Subscription : IDisposable
    {
        private Action _dispose;

        public Subscription(Action dispose) => _dispose = dispose;

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
