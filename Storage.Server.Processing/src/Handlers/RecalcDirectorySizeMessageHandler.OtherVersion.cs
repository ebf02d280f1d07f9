/*
 * Recomputes the stored size of one document directory in kilobytes, then queues the same
 * recalculation for its parent, so a change ripples up the directory tree one message at a time.
 * The new size is the sum of the documents directly in the directory, converted from bytes, plus
 * the already stored sizes of its child directories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Processing.Handlers;

public sealed class RecalcDirectorySizeMessageHandler : IMessageHandler<RecalcDirectorySizeMessage>
{
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly ISingleRmqBus _bus;
    private readonly ILogger _logger;

    public RecalcDirectorySizeMessageHandler(IDocumentDirectoryRepository documentDirectoryRepository,
        IDocumentRepository documentRepository,
        ILoggerFactory loggerFactory,
        ISingleRmqBus bus)
    {
        _documentDirectoryRepository = documentDirectoryRepository;
        _documentRepository = documentRepository;
        _bus = bus;
        _logger = loggerFactory.CreateLogger(GetType());
    }

    public void Handle(RecalcDirectorySizeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // An unknown DirectoryId is logged and dropped without throwing, which also ends the
        // upward chain at this point.
        var directoryInfo = _documentDirectoryRepository.Get(new List<long> { message.DirectoryId }).FirstOrDefault();
        if (directoryInfo == null)
        {
            _logger.LogError("Not found directory {MessageDirectoryId}", message.DirectoryId);
            return;
        }

        var query = new GetDocumentDirectory { Ids = new[] { message.DirectoryId }, OnlyChildren = true };
        var nestedContentDirectories = _documentDirectoryRepository.Get(query);

        var documents = _documentRepository.GetShort(message.DirectoryId);

        long totalSize = 0;

        if (DiffEntitiesExtensions.FastAny(documents))
        {
            var documentSum = 1L * documents.Sum(x => x.TotalSize);
            totalSize += documentSum;
        }
        // Документы хранились в байтах, в поле size, а папки - в килобайтах (т.е. размер делился на 2^10).
        // Чтобы не было путаницы - данные перевел в кб и там и там
        totalSize = totalSize >> 10; 

        // The shift above truncates rather than rounds: documents totalling 5000 bytes give 4 KB,
        // and any total under 1024 bytes gives 0. Child directory sizes are added after the shift
        // because they are already in kilobytes, and a child with no size counts as 0. So children
        // of 3 and 7 KB bring that example to 14 KB.
        if (DiffEntitiesExtensions.FastAny(nestedContentDirectories))
        {
            var groupSum = 1L * nestedContentDirectories.Sum(x => x.Size ?? 0);
            totalSize += groupSum;
        }

        _documentDirectoryRepository.ChangeSize(message.DirectoryId, totalSize);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Calculate directory {MessageDirectoryId} ({DirectoryName}) total size {TotalSize} Кб", message.DirectoryId, directoryInfo.Name, totalSize);
        }

        // The parent is queued only if it exists and is not the directory itself. A root, or a
        // directory recorded as its own parent, therefore ends the chain instead of republishing
        // forever.
        if (directoryInfo.ParentId.HasValue && directoryInfo.Id != directoryInfo.ParentId.Value)
        {
            var newMessage = new RecalcDirectorySizeMessage { DirectoryId = directoryInfo.ParentId.Value };
            _bus.Publish(newMessage);
        }
    }
}
