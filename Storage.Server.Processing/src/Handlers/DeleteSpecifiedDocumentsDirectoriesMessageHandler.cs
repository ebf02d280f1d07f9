/*
 * Removes expired content directly under one directory. The repositories return the ids of expired
 * documents and of expired child directories for the message's expiration date. Each set is
 * deleted in per-owner batches through the document service, directories first and then documents.
 * Afterwards the directory is marked as checked in the cleanup-state repository, together with its
 * type. Exceptions are not caught here, so a failure skips the marking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers;

public sealed class DeleteSpecifiedDocumentsDirectoriesMessageHandler : IMessageHandler<DeleteSpecifiedDocumentsDirectoriesMessage>
{
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IDirectoryCleanupStateRepository _cleanupStateRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentService _documentService;
    private readonly IUserService _userService;
    private readonly ILogger<DeleteSpecifiedDocumentsDirectoriesMessageHandler> _logger;

    public DeleteSpecifiedDocumentsDirectoriesMessageHandler(
        IDocumentDirectoryRepository documentDirectoryRepository,
        IDirectoryCleanupStateRepository cleanupStateRepository,
        IDocumentRepository documentRepository,
        IDocumentService documentService,
        IUserService userService,
        ILoggerFactory loggerFactory)
    {
        _documentDirectoryRepository = documentDirectoryRepository;
        _cleanupStateRepository = cleanupStateRepository;
        _documentRepository = documentRepository;
        _documentService = documentService;
        _userService = userService;
        _logger = loggerFactory.CreateLogger<DeleteSpecifiedDocumentsDirectoriesMessageHandler>();
    }

    public void Handle(DeleteSpecifiedDocumentsDirectoriesMessage message)
    {
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        // Находим только просроченные документы напрямую в указанной директории.
        var expiredDocumentIds = _documentRepository.GetExpiredIds(message.DirectoryId, message.ExpirationDate);
        var expiredSubdirectoryIds = _documentDirectoryRepository.GetExpiredChildIds(message.DirectoryId, message.ExpirationDate);

        DeleteDirectories(expiredSubdirectoryIds);
        DeleteDocuments(expiredDocumentIds);

        MarkCleaned(message.DirectoryId);
    }

    /// <summary>
    /// Marks the directory as checked even when nothing was expired. A directory that is no longer
    /// found by id is not marked.
    /// </summary>
    private void MarkCleaned(long directoryId)
    {
        // The type is read from the stored directory because MarkChecked needs it alongside the
        // id.
        var dir = _documentDirectoryRepository.GetByIds([directoryId])?.FirstOrDefault();
        if (dir == null)
        {
            return;
        }

        _cleanupStateRepository.MarkChecked([directoryId], dir.Type);
    }

    /// <summary>
    /// Loads the directories by id to learn their owners, drops the ownerless ones, and issues one
    /// DeleteDirectory call per owner. Null or empty input returns without any repository call.
    /// </summary>
    private void DeleteDirectories(ICollection<long> directoryIds)
    {
        if (directoryIds == null || directoryIds.Count == 0)
        {
            return;
        }

        var grouped = _documentDirectoryRepository
            .GetByIds(directoryIds.ToList())
            .Where(d => d.OwnerId != null)
            .GroupBy(d => d.OwnerId!.Value);

        foreach (var group in grouped)
        {
            var ids = group.Select(d => d.Id).ToArray();
            // This may yield null when the owner is not found, and the deletion is still attempted
            // with that value.
            var user = _userService.GetByIds([group.Key], false).FirstOrDefault();

            _logger.LogInformation(
                "Deleting {Count} expired directories for user {UserId}: [{Ids}]",
                ids.Length, group.Key, string.Join(", ", ids));

            _documentService.DeleteDirectory(ids, user, false);
        }
    }

    /// <summary>
    /// Uses the same per-owner batching as for directories, but the records come from the document
    /// service with IsProcessingAction set rather than from the repository.
    /// </summary>
    private void DeleteDocuments(ICollection<long> documentIds)
    {
        if (documentIds == null || documentIds.Count == 0)
        {
            return;
        }

        var allDocuments = _documentService.GetDocuments(new DocumentRequest
        {
            Ids = documentIds.ToList(),
            IsProcessingAction = true
        });

        var grouped = allDocuments
            .Where(d => d.OwnerId != null)
            .GroupBy(d => d.OwnerId!.Value);

        // For example, ids 1 and 2 owned by user 7 and id 3 owned by user 9 produce two
        // DeleteDocument calls, [1, 2] and [3].
        foreach (var group in grouped)
        {
            var ids = group.Select(d => d.Id).ToArray();
            var user = _userService.GetByIds([group.Key], false).FirstOrDefault();

            _logger.LogInformation(
                "Deleting {Count} expired documents for user {UserId}: [{Ids}]",
                ids.Length, group.Key, string.Join(", ", ids));

            _documentService.DeleteDocument(ids, user, false);
        }
    }
}
