/*
 * Decouples callers from RabbitMQ publishing through a bounded in-memory channel. Enqueue wraps
 * each message in an item that holds a publish closure plus diagnostic ids, and writes it without
 * blocking. RabbitMqPublishQueueWorker, a hosted background service, reads the items through
 * IRabbitMqPublishQueueService in arrival order and runs each closure against ISingleRmqBus.
 * Failures at either end are logged and the message is dropped; this file never retries or
 * requeues it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;

namespace Storage.Server.Services.Impl.Rabbits;

/// <summary>
/// Контекст RabbitMQ-сообщения для диагностики внутренней очереди.
/// </summary>
public sealed class RabbitMqPublishContext
{
    /// <summary>
    /// Операция отправки.
    /// </summary>
    public string? Operation { get; set; }

    /// <summary>
    /// Идентификатор документа, если он известен.
    /// </summary>
    public long? DocumentId { get; set; }

    /// <summary>
    /// Идентификатор файла, если он известен.
    /// </summary>
    public long? FileId { get; set; }

    /// <summary>
    /// Идентификатор пользователя, если он известен.
    /// </summary>
    public long? UserId { get; set; }
}

/// <summary>
/// Элемент внутренней очереди отправки RabbitMQ-сообщений.
/// </summary>
public sealed class RabbitMqPublishQueueItem
{
    /// <summary>
    /// Closure built by Enqueue that captures the typed message, so a non-generic item can publish
    /// any message type.
    /// </summary>
    private readonly Action<ISingleRmqBus> _publish;

    /// <summary>
    /// Operation is copied from the caller's context unchanged, so it is null when the context left
    /// it unset; only publish is checked for null.
    /// </summary>
    internal RabbitMqPublishQueueItem(
        Action<ISingleRmqBus> publish,
        string operation,
        string messageType,
        long? documentId,
        long? fileId,
        long? userId)
    {
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        Operation = operation;
        MessageType = messageType;
        DocumentId = documentId;
        FileId = fileId;
        UserId = userId;
    }

    /// <summary>
    /// Операция отправки.
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// Тип отправляемого сообщения.
    /// </summary>
    public string MessageType { get; }

    /// <summary>
    /// Идентификатор документа.
    /// </summary>
    public long? DocumentId { get; }

    /// <summary>
    /// Идентификатор файла.
    /// </summary>
    public long? FileId { get; }

    /// <summary>
    /// Идентификатор пользователя.
    /// </summary>
    public long? UserId { get; }

    /// <summary>
    /// Exceptions from the bus are not caught here; they reach the worker's Publish, which logs
    /// them.
    /// </summary>
    internal void Publish(ISingleRmqBus bus)
    {
        _publish(bus);
    }
}

public sealed class RabbitMqPublishQueueService : IRabbitMqPublishQueueService
{
    private const int DefaultCapacity = 10000;

    private readonly Channel<RabbitMqPublishQueueItem> _channel;
    private readonly ILogger<RabbitMqPublishQueueService> _logger;

    public RabbitMqPublishQueueService(ILogger<RabbitMqPublishQueueService> logger)
    {
        _logger = logger;
        // One worker reads, but Enqueue may run on many threads at once, hence SingleReader true
        // and SingleWriter false. FullMode Wait only affects WriteAsync; the TryWrite used here
        // just returns false once 10000 items are waiting. Disabling synchronous continuations
        // keeps the worker's loop from resuming on the enqueuing thread.
        _channel = Channel.CreateBounded<RabbitMqPublishQueueItem>(
            new BoundedChannelOptions(DefaultCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            });
    }

    /// <summary>
    /// Returns true once the item is queued and false when the channel is full or the write throws;
    /// it never blocks. A null message throws ArgumentNullException, while a null context becomes
    /// an empty one so the logs show null ids.
    /// </summary>
    public bool Enqueue<TMessage>(TMessage message, RabbitMqPublishContext context)
        where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(message);
        context ??= new RabbitMqPublishContext();

        // typeof(TMessage) is the compile-time type, so both the logged MessageType and the
        // captured Publish call use it; for example Enqueue<object> logs "Object".
        RabbitMqPublishQueueItem item = new(
            bus => bus.Publish(message),
            context.Operation,
            typeof(TMessage).Name,
            context.DocumentId,
            context.FileId,
            context.UserId);

        try
        {
            // TryWrite also returns false if the writer has been completed.
            if (_channel.Writer.TryWrite(item))
            {
                return true;
            }

            _logger.LogError(
                "Не удалось поставить RabbitMQ-сообщение во внутреннюю очередь. Operation={Operation}; MessageType={MessageType}; DocumentId={DocumentId}; FileId={FileId}; UserId={UserId}",
                item.Operation,
                item.MessageType,
                item.DocumentId,
                item.FileId,
                item.UserId);

            return false;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Внутренняя очередь RabbitMQ недоступна. Operation={Operation}; MessageType={MessageType}; DocumentId={DocumentId}; FileId={FileId}; UserId={UserId}",
                item.Operation,
                item.MessageType,
                item.DocumentId,
                item.FileId,
                item.UserId);

            return false;
        }
    }

    public IAsyncEnumerable<RabbitMqPublishQueueItem> ReadAllAsync(CancellationToken cancellationToken)
    {
        return _channel.Reader.ReadAllAsync(cancellationToken);
    }
}

public sealed class RabbitMqPublishQueueWorker : BackgroundService
{
    private readonly IRabbitMqPublishQueueService _queueService;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger<RabbitMqPublishQueueWorker> _logger;

    public RabbitMqPublishQueueWorker(
        IRabbitMqPublishQueueService queueService,
        ISingleRmqBus singleRmqBus,
        ILoggerFactory factory)
    {
        _queueService = queueService;
        _singleRmqBus = singleRmqBus;
        _logger = factory.CreateLogger<RabbitMqPublishQueueWorker>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Worker внутренней очереди RabbitMQ запущен.");

        try
        {
            // The loop ends only when stoppingToken is cancelled, because Publish catches every
            // exception; items still in the channel at that point are not published.
            await foreach (RabbitMqPublishQueueItem item in _queueService.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            {
                Publish(item);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("Worker внутренней очереди RabbitMQ остановлен.");
        }
    }

    /// <summary>
    /// Publishes one item synchronously, so a slow bus delays every item behind it. Infrastructure
    /// errors found anywhere in the inner-exception chain are logged as warnings and all others as
    /// errors; either way the item is dropped.
    /// </summary>
    private void Publish(RabbitMqPublishQueueItem item)
    {
        try
        {
            item.Publish(_singleRmqBus);
        }
        catch (Exception exception) when (IsRabbitMqInfrastructureException(exception))
        {
            _logger.LogWarning(
                exception,
                "Не удалось опубликовать RabbitMQ-сообщение из внутренней очереди после reconnect/retry. Operation={Operation}; MessageType={MessageType}; DocumentId={DocumentId}; FileId={FileId}; UserId={UserId}",
                item.Operation,
                item.MessageType,
                item.DocumentId,
                item.FileId,
                item.UserId);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Не удалось опубликовать RabbitMQ-сообщение из внутренней очереди. Operation={Operation}; MessageType={MessageType}; DocumentId={DocumentId}; FileId={FileId}; UserId={UserId}",
                item.Operation,
                item.MessageType,
                item.DocumentId,
                item.FileId,
                item.UserId);
        }
    }

    /// <summary>
    /// Walks InnerException recursively, so an InvalidOperationException wrapping a
    /// BrokerUnreachableException counts as infrastructure; only the first of an
    /// AggregateException's inner exceptions is checked.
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
