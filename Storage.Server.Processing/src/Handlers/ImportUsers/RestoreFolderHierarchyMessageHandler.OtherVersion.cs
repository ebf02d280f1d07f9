/*
 * Rebuilds stored directory hierarchy entries. With a directory id, the parent ids of that one
 * directory are collected and saved. Without one, every root directory is restored recursively,
 * with the roots running in parallel.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Handlers.ImportUsers;

public sealed class RestoreFolderHierarchyMessageHandler : IMessageHandler<RestoreFolderHierarchyMessage>
{
	private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
	private readonly IDirectoryService _directoryService;
	private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
	private readonly ILogger _logger;

	public RestoreFolderHierarchyMessageHandler(IDocumentDirectoryRepository documentDirectoryRepository,
		IDirectoryService directoryService, IDirectoryHierarchyRepository directoryHierarchyRepository,
		ILoggerFactory loggerFactory)
	{
		_documentDirectoryRepository = documentDirectoryRepository;
		_directoryService = directoryService;
		_directoryHierarchyRepository = directoryHierarchyRepository;
		_logger = loggerFactory.CreateLogger<RestoreFolderHierarchyMessageHandler>();
	}

	public void Handle(RestoreFolderHierarchyMessage message)
	{
		ArgumentNullException.ThrowIfNull(message);
		if (_logger.IsEnabled(LogLevel.Information))
			_logger.LogInformation("Start restore {MessageDirectoryId}", message.DirectoryId);
		// A missing directory, or one with no parent, ends the handler with nothing written and no
		// end log.
		if (message.DirectoryId.HasValue)
		{
			var local = _directoryService.GetLocalDir(message.DirectoryId.Value);
			if (local == null)
			{
				return;
			}
			if (!local.ParentId.HasValue)
			{
				return;
			}

			var parentIds = _documentDirectoryRepository.GetAllParents(local.Id);
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Restored {MessageDirectoryId} Parents:{ParentIds}", message.DirectoryId, string.Join(",", parentIds));
			// Distinct drops repeated ids, so each parent is stored once for this directory.
			_directoryHierarchyRepository.Add(local.Id, [.. parentIds.Distinct()]);
		}
		else
		{
			// Each root gets its own parent list, starting with the root's id, so no list is
			// shared across threads.
			Parallel.ForEach(_documentDirectoryRepository.GetAllRoots(), root =>
			{
				var parentIds = new List<long>();
				parentIds.Add(root.Id);
				_directoryService.RecursiveRestore(root, parentIds);
			});
		}
		_logger.LogInformation("End restore");
	}
}
