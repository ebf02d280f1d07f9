// Stand-in for the outside library Bsa.Msa (not served by any package registry): the bus the project resolves
// as IBusManager / ISingleRmqBus. Here it runs an in-process broker over the Autofac container instead of a
// RabbitMQ connection; the project's ResilientSingleRmqBus reaches its private "Bus" property to reconnect.

using Autofac;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Bsa.Msa.RabbitMq.Core.Producing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Bsa.Msa.RabbitMq.Core;

/// <summary>
/// The bus. Publish/Send return at once; the handlers registered in the container
/// (<c>IMessageHandler&lt;T&gt;</c>) get the message on worker threads, each in a lifetime scope of its own.
/// </summary>
public class BusManager : ISingleRmqBus
{
    private readonly ILogger _logger;

    public BusManager(ILifetimeScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var loggerFactory = scope.ResolveOptional<ILoggerFactory>();
        var configuration = scope.ResolveOptional<IConfiguration>();
        _logger = (ILogger)loggerFactory?.CreateLogger<BusManager>() ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        Broker = new InProcessBroker(scope, configuration, loggerFactory);
        Bus = Broker;
    }

    /// <summary>The connection (here the in-process broker).</summary>
    private ISimpleBus Bus { get; }

    internal InProcessBroker Broker { get; }

    /// <summary>Subscribes the container's handlers now and logs them (otherwise done on first use).</summary>
    public void Start() => Broker.Start();

    /// <summary>
    /// Waits until no message waits for or is in a handler (for diagnostics and tests); false on timeout.
    /// </summary>
    public async Task<bool> WaitForIdleAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (Broker.IsIdle)
            {
                return true;
            }

            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }

        return Broker.IsIdle;
    }

    public void Send<TMessage>(TMessage message, int? ttl = null) where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);
        _logger.LogDebug("Send {MessageType}", typeof(TMessage).Name);
        Broker.Send(message, typeof(TMessage), ttl);
    }

    public void Send<TMessage>(string queueName, TMessage message, int? ttl = null, bool delete = true)
        where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);
        _logger.LogDebug("Send {MessageType} to {Queue}", typeof(TMessage).Name, queueName);
        Broker.Send(queueName, message, ttl, delete);
    }

    public void Publish<TMessage>(TMessage message) where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);
        _logger.LogDebug("Publish {MessageType}", typeof(TMessage).Name);
        Broker.Publish(message, typeof(TMessage));
    }

    public void Publish<TMessage>(TMessage message, string exchangeName, string routingKey) where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);
        _logger.LogDebug("Publish {MessageType} to exchange {Exchange} with key {RoutingKey}", typeof(TMessage).Name,
            exchangeName, routingKey);
        if (Broker.HasQueue(routingKey))
        {
            Broker.Send(routingKey, message, null, autoDelete: false);
            return;
        }

        Broker.Publish(message, typeof(TMessage));
    }

    public void Delete<TMessage>(string queueName) where TMessage : class => Broker.Delete(queueName);

    public void Delete<TMessage>() where TMessage : class => Broker.Delete(EndpointNames.ForMessage(typeof(TMessage)));

    public void Delete(string queueName) => Broker.Delete(queueName);

    public List<TMessage> GetMessageExchange<TMessage>(string queueName) => Broker.Take<TMessage>(queueName, 0);

    public List<TMessage> GetMessageExchange<TMessage>(string queueName, int limit) =>
        limit <= 0 ? new List<TMessage>() : Broker.Take<TMessage>(queueName, limit);

    public IDisposable Respond<TRequest, TResponse>(Func<TRequest, TResponse> responder)
        where TRequest : class
        where TResponse : class =>
        Broker.AddResponder(responder, null);

    public IDisposable Respond<TRequest, TResponse>(Func<TRequest, TResponse> responder, string queueName)
        where TRequest : class
        where TResponse : class =>
        Broker.AddResponder(responder, queueName);

    public void Purge(string queueName) => Broker.Purge(queueName);

    public void Dispose()
    {
        Broker.Dispose();
        GC.SuppressFinalize(this);
    }
}
