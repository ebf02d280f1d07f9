/*
 * Forwards to IBusManager without retry or reconnect: GetMessages returns GetMessageExchange's
 * list for a queue, and Send and Publish both call the same Publish overload, so the two behave
 * identically.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
using System.Collections.Generic;

namespace Storage.Server.Services.Impl.Rabbits;

public class RabbitMqService : IRabbitMqService
{
    private readonly IBusManager _busManager;

    public RabbitMqService(IBusManager busManager)
    {
        _busManager = busManager;
    }
    public List<TMessage> GetMessages<TMessage>(string queueName)
    {
        return _busManager.GetMessageExchange<TMessage>(queueName);
    }

    public void Send<TMessage>(TMessage message) where TMessage : class
    {
        _busManager.Publish(message);
    }


    public void Publish<TMessage>(TMessage message) where TMessage : class
    {
        _busManager.Publish(message);
    }
}
