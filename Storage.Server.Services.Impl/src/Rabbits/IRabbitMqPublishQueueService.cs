/*
 * Contract for queuing messages with their RabbitMQ publish context and reading them back as a
 * cancellable asynchronous stream.
 */
namespace Storage.Server.Services.Impl.Rabbits
{
    public interface IRabbitMqPublishQueueService
    {
        bool Enqueue<TMessage>(TMessage message, RabbitMqPublishContext context) where TMessage : class;

        System.Collections.Generic.IAsyncEnumerable<RabbitMqPublishQueueItem> ReadAllAsync(System.Threading.CancellationToken cancellationToken);
    }
}
