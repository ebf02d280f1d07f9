// Stand-in for the outside library Bsa.Msa (not served by any package registry): a consumer of the in-process
// bus. It takes messages from its queue on worker threads and hands them to a message handler (or responder),
// with the logging, redelivery and error queue that the project's handlers count on.

using System.Threading.Channels;
using Bsa.Msa.RabbitMq.Core.Message;
using Bsa.Msa.RabbitMq.Publisher;
using Microsoft.Extensions.Logging;

namespace Bsa.Msa.RabbitMq.Core;

/// <summary>
/// One listener on a queue. Messages are handled in arrival order by <see cref="Parallel"/> workers. When the
/// handler throws, the failure is logged and the message is delivered again after <see cref="RetryDelay"/>,
/// up to <see cref="RetryCount"/> times; then it goes to the dead-letter callback (the error queue).
/// </summary>
public sealed class QueueConsumer : IDisposable
{
    private readonly Action<object> _handle;
    private readonly Action<QueueConsumer, MessageEnvelope> _deadLetter;
    private readonly ILogger _logger;
    private readonly Channel<MessageEnvelope> _channel;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task[] _workers;
    private int _pending;
    private int _inProgress;

    public QueueConsumer(string queueName, Type messageType, string name, Action<object> handle,
        int retryCount, TimeSpan retryDelay, int parallel,
        Action<QueueConsumer, MessageEnvelope> deadLetter, ILogger logger)
    {
        QueueName = queueName;
        MessageType = messageType;
        Name = name;
        RetryCount = Math.Max(0, retryCount);
        RetryDelay = retryDelay < TimeSpan.Zero ? TimeSpan.Zero : retryDelay;
        Parallel = Math.Max(1, parallel);
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
        _deadLetter = deadLetter;
        _logger = logger;
        _channel = Channel.CreateUnbounded<MessageEnvelope>(new UnboundedChannelOptions
        {
            SingleReader = Parallel == 1,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        _workers = Enumerable.Range(0, Parallel).Select(_ => Task.Run(WorkAsync)).ToArray();
    }

    /// <summary>Queue (subscription endpoint) the consumer listens on.</summary>
    public string QueueName { get; }

    /// <summary>Type of message the handler takes.</summary>
    public Type MessageType { get; }

    /// <summary>Who handles the messages (handler type name), for logs and monitoring.</summary>
    public string Name { get; }

    public int RetryCount { get; }

    public TimeSpan RetryDelay { get; }

    public int Parallel { get; }

    /// <summary>Messages waiting for a worker.</summary>
    public int Pending => Volatile.Read(ref _pending);

    /// <summary>Messages being handled now.</summary>
    public int InProgress => Volatile.Read(ref _inProgress);

    public bool IsStopped => _stop.IsCancellationRequested;

    /// <summary>Queues a message for the handler; false once the consumer is stopped.</summary>
    public bool Enqueue(MessageEnvelope envelope)
    {
        if (_stop.IsCancellationRequested)
        {
            return false;
        }

        Interlocked.Increment(ref _pending);
        if (_channel.Writer.TryWrite(envelope))
        {
            return true;
        }

        Interlocked.Decrement(ref _pending);
        return false;
    }

    /// <summary>Drops the messages waiting for a worker; returns how many.</summary>
    public int Purge()
    {
        var count = 0;
        while (_channel.Reader.TryRead(out _))
        {
            Interlocked.Decrement(ref _pending);
            count++;
        }

        return count;
    }

    private async Task WorkAsync()
    {
        try
        {
            await foreach (var envelope in _channel.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                Interlocked.Decrement(ref _pending);
                Interlocked.Increment(ref _inProgress);
                try
                {
                    Deliver(envelope);
                }
                finally
                {
                    Interlocked.Decrement(ref _inProgress);
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
    }

    private void Deliver(MessageEnvelope envelope)
    {
        if (envelope.IsExpired(DateTime.UtcNow))
        {
            _logger.LogDebug("Message {MessageType} on {Queue} expired before {Handler} took it",
                envelope.Body?.GetType().Name, QueueName, Name);
            return;
        }

        envelope.Attempts++;
        try
        {
            var message = MessageType.IsInstanceOfType(envelope.Body)
                ? envelope.Body
                : MessageCopier.Copy(envelope.Body, MessageType);
            _logger.LogDebug("Handling {MessageType} from {Queue} by {Handler}, attempt {Attempt}",
                MessageType.Name, QueueName, Name, envelope.Attempts);
            _handle(message);
        }
        catch (Exception exception)
        {
            var error = exception is System.Reflection.TargetInvocationException { InnerException: { } inner }
                ? inner
                : exception;
            envelope.LastError = error.ToString();
            if (envelope.Attempts <= RetryCount && !_stop.IsCancellationRequested)
            {
                _logger.LogWarning(error,
                    "{Handler} failed on {MessageType} from {Queue} (attempt {Attempt} of {Attempts}), delivering again: {Error}",
                    Name, MessageType.Name, QueueName, envelope.Attempts, RetryCount + 1, error.Message);
                _ = RedeliverAsync(envelope);
                return;
            }

            _logger.LogError(error,
                "{Handler} failed on {MessageType} from {Queue} after {Attempts} attempts, message moved to the error queue: {Error}",
                Name, MessageType.Name, QueueName, envelope.Attempts, error.Message);
            _deadLetter?.Invoke(this, envelope);
        }
    }

    private async Task RedeliverAsync(MessageEnvelope envelope)
    {
        try
        {
            if (RetryDelay > TimeSpan.Zero)
            {
                await Task.Delay(RetryDelay, _stop.Token).ConfigureAwait(false);
            }

            if (!Enqueue(envelope))
            {
                _deadLetter?.Invoke(this, envelope);
            }
        }
        catch (OperationCanceledException)
        {
            _deadLetter?.Invoke(this, envelope);
        }
    }

    /// <summary>Stops the workers; messages still waiting are dropped.</summary>
    public void Dispose()
    {
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        _stop.Cancel();
        _channel.Writer.TryComplete();
        try
        {
            Task.WaitAll(_workers, TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }

        Purge();
    }
}
