/*
 * Recomputes one directory's size and pushes the change upward. A changed directory with a parent
 * queues a recalculation of that parent; in every other case the owning customer's metrics are
 * queued. Each queued step goes through the recalc request repository, which gates publishing. A
 * chain therefore climbs the tree one directory per message until a size stops changing or the
 * root is reached.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Recalc;

namespace Storage.Server.Processing.Handlers;

public sealed class RecalcDirectorySizeMessageHandler : IMessageHandler<RecalcDirectorySizeMessage>
{
    /// <summary>
    /// Passed to every TryRequest call in this handler as the staleness window for a pending
    /// request.
    /// </summary>
    internal static readonly TimeSpan StaleRequestAfter = TimeSpan.FromMinutes(10);

    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IRecalcRequestRepository _recalcRequestRepository;
    private readonly ISingleRmqBus _bus;
    private readonly ILogger _logger;

    public RecalcDirectorySizeMessageHandler(
        IDocumentDirectoryRepository documentDirectoryRepository,
        IRecalcRequestRepository recalcRequestRepository,
        ILoggerFactory loggerFactory,
        ISingleRmqBus bus)
    {
        _documentDirectoryRepository = documentDirectoryRepository;
        _recalcRequestRepository = recalcRequestRepository;
        _bus = bus;
        _logger = loggerFactory.CreateLogger(GetType());
    }

    public void Handle(RecalcDirectorySizeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        _recalcRequestRepository.Complete(RecalcEntityType.DirectorySize, message.DirectoryId);
        var result = _documentDirectoryRepository.RecalcSize(message.DirectoryId);
        if (result == null)
        {
            _logger.LogWarning("Not found directory {MessageDirectoryId}", message.DirectoryId);
            return;
        }

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Calculate directory {MessageDirectoryId} ({DirectoryName}) size {OldSize} -> {TotalSize} KiB", result.Id, result.Name, result.OldSize, result.NewSize);
        }

        // Example: a directory going from 100 to 150 KiB with a parent queues that parent. The
        // same change on a root directory, or any directory whose size did not change, queues
        // customer metrics instead.
        if (result.IsChanged && result.HasParent)
        {
            RequestDirectory(result.ParentId!.Value);
            return;
        }

        RequestCustomerMetrics(result.CustomerId);
    }

    private void RequestDirectory(long directoryId)
    {
        // A message is published only when TryRequest returns true; otherwise nothing is sent for
        // this directory.
        if (_recalcRequestRepository.TryRequest(RecalcEntityType.DirectorySize, directoryId, StaleRequestAfter))
        {
            _bus.Publish(new RecalcDirectorySizeMessage { DirectoryId = directoryId });
        }
    }

    private void RequestCustomerMetrics(int customerId)
    {
        if (_recalcRequestRepository.TryRequest(RecalcEntityType.CustomerMetrics, customerId, StaleRequestAfter))
        {
            _bus.Publish(new RecalcCustomerMetricsMessage { CustomerId = customerId });
        }
    }
}
