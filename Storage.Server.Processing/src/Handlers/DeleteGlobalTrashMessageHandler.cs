/*
 * Purges a trash directory of child directories and documents whose timestamp is older than the
 * message's day count, deleting each batch in the name of its owner. An instance-level cache keyed
 * by directory id blocks repeat runs for the same directory while the entry lives. Directories are
 * handled before documents. The directory's timestamp is updated only after both passes finish,
 * and any exception is logged and swallowed.
 */
using System;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers;

/// <summary>
/// Message carrying the trash directory to purge and the age in days beyond which its content is
/// deleted.
/// </summary>
public sealed class DeleteGlobalTrashMessage
{
    /// <summary>
    ///     Директория
    /// </summary>
    public DocumentDirectory Directory { get; set; }

    /// <summary>
    ///     Кол-во дней
    /// </summary>
    public int Days { get; set; }
}

public sealed class DeleteGlobalTrashMessageHandler : IMessageHandler<DeleteGlobalTrashMessage>
{
    private readonly ISettings _settings;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDirectoryService _directoryService;
    private readonly IDocumentService _documentService;
    private readonly IUserService _userService;
    private readonly ILogger _logger;
    /// <summary>
    /// Created per handler instance, so the duplicate guard only covers messages handled by the
    /// same instance.
    /// </summary>
    private readonly ICache<string, DocumentDirectory> _cache = new Cache<DocumentDirectory>();

    public DeleteGlobalTrashMessageHandler(
        ISettings settings,
        IDocumentDirectoryRepository documentDirectoryRepository,
        IDocumentRepository documentRepository,
        IDirectoryService directoryService,
        IDocumentService documentService,
        IUserService userService,
        ILoggerFactory loggerFactory)
    {
        _settings = settings;
        _documentDirectoryRepository = documentDirectoryRepository;
        _documentRepository = documentRepository;
        _directoryService = directoryService;
        _documentService = documentService;
        _userService = userService;
        _logger = loggerFactory.CreateLogger(GetType());
    }

    public void Handle(DeleteGlobalTrashMessage message)
    {
        ArgumentNullException.ThrowIfNull(message, nameof(message));
        
        var directory = message.Directory;
        var directoryCacheName = $"Trash_{directory.Id}";
        if (_cache.IsExists(directoryCacheName))
        {
            return;
        }

        // Сохраним
        _cache.SetValue(directoryCacheName, message.Directory, 2 * 3600);

        try
        {
            var children = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory { OnlyChildren = true, Ids = new [] { directory.Id } });
            // For example, Days = 30 puts the cutoff 30 days before now in UTC, and anything
            // stamped earlier is deleted.
            var expiration = DateTime.UtcNow.AddDays(-message.Days);

            // Удаляем директории.
            foreach (var d in children)
            {
                if (d.Timestamp < expiration)
                {
                    // Expired directories without an owner are left in place, since there is no
                    // user to delete them as.
                    if (d.OwnerId == null)
                    {
                        continue;
                    }

                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Delete from global trash dir {DocumentDirectoryId}", d.Id);
                    }

                    // The user may be null if the owner lookup returns nothing, and it is passed
                    // on as is.
                    var user = _userService.GetByIds([d.OwnerId.Value], false).FirstOrDefault();
                    _documentService.DeleteDirectory([d.Id], user, false);
                }
            }

            // Удаляем файлы.
            var deletedDocuments = _documentRepository.GetShort(directory.Id)
                .Where(d => d.OwnerId != null && d.Timestamp < expiration)
                .GroupBy(x => x.OwnerId!.Value)
                .ToList();

            // Documents are grouped by owner, so each owner's expired ids go to one DeleteDocument
            // call. Ownerless documents were filtered out above.
            foreach (var documents in deletedDocuments)
            {
                var ids = documents.Select(x => x.Id).ToArray();

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Delete from global trash docs {Join}", string.Join(",", ids));
                }

                var user = _userService.GetByIds([documents.Key], false).FirstOrDefault();
                _documentService.DeleteDocument(ids, user, false);
            }

            // Reached only when both passes succeed, so a failed purge leaves the timestamp
            // unchanged.
            _documentDirectoryRepository.UpdateTimestamp(directory.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{EMessage}", ex.Message);
        }
    }
}
