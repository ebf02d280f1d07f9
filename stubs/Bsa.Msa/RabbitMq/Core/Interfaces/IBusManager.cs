// Stand-in for the outside library Bsa.Msa (not served by any package registry): the bus operations that the
// project calls (Publish, Send, Respond, Purge, Delete, GetMessageExchange), here served by an in-process bus.

namespace Bsa.Msa.RabbitMq.Core.Interfaces;

/// <summary>
/// The message bus. Publish hands a message to every handler of its type; Send puts it on one queue (the
/// handlers listening on that queue take it, otherwise it waits there for GetMessageExchange). Delivery
/// happens on worker threads, never on the caller's.
/// </summary>
public interface IBusManager : IDisposable
{
    /// <summary>Sends to the default queue of the message type. <paramref name="ttl"/>: milliseconds the message stays valid.</summary>
    void Send<TMessage>(TMessage message, int? ttl = null) where TMessage : class;

    /// <summary>
    /// Sends to the queue <paramref name="queueName"/>. <paramref name="delete"/>: the queue goes away once it is
    /// emptied by GetMessageExchange.
    /// </summary>
    void Send<TMessage>(string queueName, TMessage message, int? ttl = null, bool delete = true) where TMessage : class;

    /// <summary>Hands the message to every handler of its type.</summary>
    void Publish<TMessage>(TMessage message) where TMessage : class;

    /// <summary>Publishes through an exchange: to the queue named <paramref name="routingKey"/> when one exists, else like Publish.</summary>
    void Publish<TMessage>(TMessage message, string exchangeName, string routingKey) where TMessage : class;

    /// <summary>Deletes the queue <paramref name="queueName"/> and the messages waiting in it.</summary>
    void Delete<TMessage>(string queueName) where TMessage : class;

    /// <summary>Deletes the default queue of the message type and the messages waiting in it.</summary>
    void Delete<TMessage>() where TMessage : class;

    /// <summary>Deletes the queue <paramref name="queueName"/> and the messages waiting in it.</summary>
    void Delete(string queueName);

    /// <summary>Takes every message waiting in the queue.</summary>
    List<TMessage> GetMessageExchange<TMessage>(string queueName);

    /// <summary>Takes up to <paramref name="limit"/> messages waiting in the queue.</summary>
    List<TMessage> GetMessageExchange<TMessage>(string queueName, int limit);

    /// <summary>
    /// Answers requests of type <typeparamref name="TRequest"/> with <paramref name="responder"/>; each answer is
    /// published. Disposing the result stops answering.
    /// </summary>
    IDisposable Respond<TRequest, TResponse>(Func<TRequest, TResponse> responder)
        where TRequest : class
        where TResponse : class;

    /// <summary>As <see cref="Respond{TRequest,TResponse}(Func{TRequest,TResponse})"/>, for requests sent to <paramref name="queueName"/>.</summary>
    IDisposable Respond<TRequest, TResponse>(Func<TRequest, TResponse> responder, string queueName)
        where TRequest : class
        where TResponse : class;

    /// <summary>Drops the messages waiting in the queue (and those not yet taken by its handlers).</summary>
    void Purge(string queueName);
}
