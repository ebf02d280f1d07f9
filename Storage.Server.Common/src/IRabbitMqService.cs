using System.Collections.Generic;

namespace Storage.Server.Common
{
    /// <summary>
    /// Hands messages to the message bus.
    /// </summary>
    public interface IRabbitMqService
    {
        /// <summary>
        /// Messages waiting in the named queue.
        /// </summary>
        List<TMessage> GetMessages<TMessage>(string queueName);

        /// <summary>
        /// Sends the message to its handler.
        /// </summary>
        void Send<TMessage>(TMessage message) where TMessage : class;

        /// <summary>
        /// Publishes the message to its subscribers.
        /// </summary>
        void Publish<TMessage>(TMessage message) where TMessage : class;
    }
}
