/*
 * Rebuilds the stored ancestor lists of document directories. Handle processes an optional single
 * DirectoryId, then each id in DirectoryIds, or, when neither is given, restores every root tree
 * in parallel through the directory service. ProcessSingleDirectory loads the directory, asks the
 * repository for all its parents and writes the distinct set to the hierarchy repository. It
 * remembers finished ids in a cache owned by the handler instance and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Impl;

namespace Storage.Server.Processing.Handlers.ImportUsers;

/// <inheritdoc />
public sealed class RestoreFolderHierarchyMessageHandler
    : IMessageHandler<RestoreFolderHierarchyMessage>, IDisposable
{
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IDirectoryService _directoryService;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds ids already restored by this instance, so later messages for the same directory do
    /// nothing while the entry is kept.
    /// </summary>
    private readonly Cache<string> _cache;

    /// <summary>
    /// Основной конструктор
    /// </summary>
    public RestoreFolderHierarchyMessageHandler(IDocumentDirectoryRepository documentDirectoryRepository,
        IDirectoryService directoryService,
        IDirectoryHierarchyRepository directoryHierarchyRepository,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _cache = new Cache<string>(1600);
        _documentDirectoryRepository = documentDirectoryRepository;
        _directoryService = directoryService;
        _directoryHierarchyRepository = directoryHierarchyRepository;
        _logger = loggerFactory.CreateLogger<RestoreFolderHierarchyMessageHandler>();
    }


    /// <inheritdoc />
    public void Handle(RestoreFolderHierarchyMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Start restore {MessageDirectoryId}", message.DirectoryId);

        // The single id and the list are both used; the single id goes first, and an id present in
        // both is written once because of the cache.
        if (message.DirectoryId is not null)
            ProcessSingleDirectory(message.DirectoryId.Value);


        // If the list is empty and no single DirectoryId was given, all roots are restored.
        if (message.DirectoryIds.FastAny())
        foreach (var directoryId in message.DirectoryIds)
        {
            ProcessSingleDirectory(directoryId);
        }
        else if (message.DirectoryId is null)
        {
            // This path bypasses the cache and runs RecursiveRestore for several roots at once,
            // each starting from a list holding only its own id.
            Parallel.ForEach(_documentDirectoryRepository.GetAllRoots(), root =>
            {
                var ids = new List<long> { root.Id };
                _directoryService.RecursiveRestore(root, ids);
            });
        }

        _logger.LogInformation("End restore");
    }

    private void ProcessSingleDirectory(long messageDirectoryId)
    {
        var cacheId = messageDirectoryId.ToString(CultureInfo.InvariantCulture);

        if (_cache.IsExists(cacheId))
            return;

        var documentDirectory = _directoryService.GetLocalDir(messageDirectoryId);

        // Missing directories return without being cached, so they are looked up again on every
        // later message.
        if (documentDirectory is null)
            return;

        if (documentDirectory.ParentId is null) // Работаем только с папками, у которых есть родитель
            return;

        var parentIds = _documentDirectoryRepository.GetAllParents(documentDirectory.Id);

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Restored {MessageDirectoryId} Parents:{ParentIds}", messageDirectoryId, string.Join(",", parentIds));

        // Duplicate parents are removed before saving, although the log above shows the list as
        // returned. The id is cached only after Add succeeds.
        _directoryHierarchyRepository.Add(documentDirectory.Id, parentIds.Distinct().ToList());
        _cache.SetValue(cacheId, cacheId);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _cache?.Dispose();
    }
}
