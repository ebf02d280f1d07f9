/*
 * Gives every bus operation one automatic recovery from RabbitMQ connection failures. Each call
 * first runs directly against IBusManager. If it throws AlreadyClosed, BrokerUnreachable or
 * OperationInterrupted at any depth of the inner-exception chain, the failure is logged, the inner
 * bus is reconnected and the call is retried once, with reconnect and retry serialized under a
 * lock. Reconnect reaches BusManager's non-public Bus property by reflection. Any other exception
 * passes through untouched, and a failed retry rethrows its own error.
 */
using Bsa.Msa.RabbitMq.Core;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Storage.Server.Services.Impl.Rabbits;

/// <summary>
/// Обертка над SingleRmqBus с reconnect-механикой для get/add/delete.
/// </summary>
public sealed class ResilientSingleRmqBus : IResilientSingleRmqBus
{
    /// <summary>
    /// Resolved once per process; GetProperty yields null if BusManager has no such instance
    /// property, and Reconnect checks for that before use.
    /// </summary>
    private static readonly PropertyInfo BusProperty =
        typeof(BusManager).GetProperty("Bus", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly IBusManager _busManager;
    private readonly ILogger<ResilientSingleRmqBus> _logger;
    /// <summary>
    /// Guards only the reconnect plus retry. Threads that fail together still each reconnect, one
    /// after another, as they get the lock.
    /// </summary>
    private readonly object _reconnectSync = new();

    public ResilientSingleRmqBus(
        IBusManager busManager,
        ILogger<ResilientSingleRmqBus> logger)
    {
        _busManager = busManager;
        _logger = logger;
    }

    public void Send<TMessage>(TMessage message, int? ttl = null) where TMessage : class
    {
        ExecuteWithReconnect(() => _busManager.Send(message, ttl), nameof(Send), typeof(TMessage).Name);
    }

    public void Send<TMessage>(string queueName, TMessage message, int? ttl = null, bool delete = true)
        where TMessage : class
    {
        // The queue name, ttl and delete flag are passed through unchanged; only the call itself
        // gets the retry.
        ExecuteWithReconnect(
            () => _busManager.Send(queueName, message, ttl, delete),
            nameof(Send),
            typeof(TMessage).Name,
            queueName: queueName);
    }

    public void Publish<TMessage>(TMessage message) where TMessage : class
    {
        ExecuteWithReconnect(() => _busManager.Publish(message), nameof(Publish), typeof(TMessage).Name);
    }

    public void Publish<TMessage>(TMessage message, string exchangeName, string routingKey) where TMessage : class
    {
        ExecuteWithReconnect(
            () => _busManager.Publish(message, exchangeName, routingKey),
            nameof(Publish),
            typeof(TMessage).Name,
            exchangeName: exchangeName,
            routingKey: routingKey);
    }

    public void Delete<TMessage>(string queueName) where TMessage : class
    {
        ExecuteWithReconnect(() => _busManager.Delete<TMessage>(queueName), nameof(Delete), typeof(TMessage).Name, queueName: queueName);
    }

    public void Delete<TMessage>() where TMessage : class
    {
        ExecuteWithReconnect(() => _busManager.Delete<TMessage>(), nameof(Delete), typeof(TMessage).Name);
    }

    public void Delete(string queueName)
    {
        ExecuteWithReconnect(() => _busManager.Delete(queueName), nameof(Delete), null, queueName: queueName);
    }

    public List<TMessage> GetMessageExchange<TMessage>(string queueName)
    {
        return ExecuteWithReconnect(
            () => _busManager.GetMessageExchange<TMessage>(queueName),
            nameof(GetMessageExchange),
            typeof(TMessage).Name,
            queueName: queueName);
    }

    public List<TMessage> GetMessageExchange<TMessage>(string queueName, int limit)
    {
        return ExecuteWithReconnect(
            () => _busManager.GetMessageExchange<TMessage>(queueName, limit),
            nameof(GetMessageExchange),
            typeof(TMessage).Name,
            queueName: queueName);
    }

    /// <summary>
    /// Only the registration of the responder is retried; the returned handle comes from whichever
    /// attempt succeeded.
    /// </summary>
    public IDisposable Respond<TRequest, TResponse>(Func<TRequest, TResponse> responder)
        where TRequest : class
        where TResponse : class
    {
        return ExecuteWithReconnect(
            () => _busManager.Respond(responder),
            nameof(Respond),
            typeof(TRequest).Name);
    }

    public IDisposable Respond<TRequest, TResponse>(Func<TRequest, TResponse> responder, string queueName)
        where TRequest : class
        where TResponse : class
    {
        return ExecuteWithReconnect(
            () => _busManager.Respond(responder, queueName),
            nameof(Respond),
            typeof(TRequest).Name,
            queueName: queueName);
    }

    public void Purge(string queueName)
    {
        // The queue name is passed in the message-type slot, so logs show it as MessageType and
        // leave QueueName empty.
        ExecuteWithReconnect(() => _busManager.Purge(queueName), nameof(Purge), queueName);
    }

    public void Dispose()
    {
        // Disposes the wrapped manager, so this wrapper owns its lifetime; later calls go to the
        // disposed manager.
        _busManager?.Dispose();
    }

    /// <summary>
    /// Adapts a void action to the generic path by returning a null placeholder, which the void
    /// overloads discard.
    /// </summary>
    private void ExecuteWithReconnect(
        Action action,
        string operation,
        string? messageType,
        string? exchangeName = null,
        string? routingKey = null,
        string? queueName = null)
    {
        ExecuteWithReconnect<object>(
            () =>
            {
                action();
                return null!;
            },
            operation,
            messageType,
            exchangeName,
            routingKey,
            queueName);
    }

    /// <summary>
    /// The first attempt runs outside the lock, so healthy calls never contend. The exception
    /// filter is evaluated before unwinding, so non-infrastructure exceptions propagate with their
    /// stack intact and nothing is logged here.
    /// </summary>
    private T ExecuteWithReconnect<T>(
        Func<T> action,
        string operation,
        string? messageType,
        string? exchangeName = null,
        string? routingKey = null,
        string? queueName = null)
    {
        try
        {
            return action();
        }
        catch (Exception exception) when (IsRabbitMqInfrastructureException(exception))
        {
            _logger.LogWarning(
                exception,
                "Операция RabbitMQ завершилась инфраструктурной ошибкой, выполняется reconnect и один повтор. Operation={Operation}; MessageType={MessageType}; ExchangeName={ExchangeName}; RoutingKey={RoutingKey}; QueueName={QueueName}",
                operation,
                messageType,
                exchangeName,
                routingKey,
                queueName);

            return ReconnectAndRetry(action, operation, messageType, exception);
        }
    }

    /// <summary>
    /// Exactly one retry follows the reconnect. A non-infrastructure exception from the retry
    /// propagates as is, and an infrastructure one is logged and then rethrown.
    /// </summary>
    private T ReconnectAndRetry<T>(Func<T> action, string operation, string? messageType, Exception originalException)
    {
        lock (_reconnectSync)
        {
            Reconnect(operation, messageType, originalException);

            try
            {
                return action();
            }
            catch (Exception exception) when (IsRabbitMqInfrastructureException(exception))
            {
                _logger.LogWarning(
                    exception,
                    "Повторная операция RabbitMQ после reconnect тоже завершилась инфраструктурной ошибкой. Operation={Operation}; MessageType={MessageType}",
                    operation,
                    messageType);
                // Rethrows with the original stack trace. The bare throw after it never runs, but
                // it satisfies the compiler, which does not treat Throw as ending the path.
                ExceptionDispatchInfo.Capture(exception).Throw();
                throw;
            }
        }
    }

    /// <summary>
    /// Returns without reconnecting when the manager is not a BusManager, when the property is
    /// missing, or when it does not hold an ISimpleBus; the retry then runs on the unchanged
    /// connection. The reason passed is the operation and the type, e.g. "Publish:OrderCreated", or
    /// "Delete:" when the type is null.
    /// </summary>
    private void Reconnect(string operation, string? messageType, Exception originalException)
    {
        try
        {
            if (_busManager is not BusManager busManager)
            {
                _logger.LogWarning(
                    "RabbitMQ reconnect недоступен: IBusManager имеет неожиданный тип. Operation={Operation}; MessageType={MessageType}; BusManagerType={BusManagerType}",
                    operation,
                    messageType,
                    _busManager.GetType().FullName);
                return;
            }

            if (BusProperty == null)
            {
                _logger.LogWarning(
                    "RabbitMQ reconnect недоступен: в BusManager не найдено private-свойство Bus. Operation={Operation}; MessageType={MessageType}",
                    operation,
                    messageType);
                return;
            }

            if (BusProperty.GetValue(busManager) is not ISimpleBus bus)
            {
                _logger.LogWarning(
                    "RabbitMQ reconnect недоступен: не удалось получить внутреннюю ISimpleBus. Operation={Operation}; MessageType={MessageType}",
                    operation,
                    messageType);
                return;
            }

            bus.Reconnect(operation + ":" + messageType);

            _logger.LogInformation(
                "RabbitMQ reconnect выполнен. Operation={Operation}; MessageType={MessageType}; IsConnected={IsConnected}; IsModel={IsModel}",
                operation,
                messageType,
                bus.IsConnected,
                bus.IsModel);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "RabbitMQ reconnect завершился ошибкой после инфраструктурного сбоя. Operation={Operation}; MessageType={MessageType}",
                operation,
                messageType);
            // A failed reconnect surfaces the original operation error rather than the reconnect
            // error, which is only logged, and no retry runs.
            ExceptionDispatchInfo.Capture(originalException).Throw();
        }
    }

    /// <summary>
    /// Same chain test as the queue worker: it recurses over InnerException and returns false at
    /// the end of the chain.
    /// </summary>
    private static bool IsRabbitMqInfrastructureException(Exception? exception)
    {
        if (exception == null)
        {
            return false;
        }

        if (exception is RabbitMQ.Client.Exceptions.AlreadyClosedException ||
            exception is RabbitMQ.Client.Exceptions.BrokerUnreachableException ||
            exception is RabbitMQ.Client.Exceptions.OperationInterruptedException)
        {
            return true;
        }

        return IsRabbitMqInfrastructureException(exception.InnerException);
    }
}
