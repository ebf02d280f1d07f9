/*
 * Clears each directory listed in a ClearDirectoryMessage on behalf of the message's user and
 * reports progress through the message's user task. The task is saved as Run before work starts,
 * again after every directory, and finally as Completed at 100 percent. If any step throws, the
 * task is saved as Failed and the exception is rethrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Handlers;

/// <summary>
///     Handler. ClearDirectoryMessage
/// </summary>
public sealed class ClearDirectoryMessageHandler : IMessageHandler<ClearDirectoryMessage>
{
	private readonly IDocumentService _documentService;
	private readonly ILogger _logger;
	private readonly ITaskRepository _taskRepository;

	public ClearDirectoryMessageHandler(ITaskRepository taskRepository, IDocumentService documentService,
		ILogger<ClearDirectoryMessageHandler> logger)
	{
		_taskRepository = taskRepository;
		_documentService = documentService;
		_logger = logger;
	}


	public void Handle(ClearDirectoryMessage message)
	{
		ArgumentNullException.ThrowIfNull(message, nameof(message));

		var task = message.Task;
		// Run is set here but only persisted by the save after the log entry.
		task.Status = UserTaskStatus.Run;
		try
		{
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Clear started {MessageTaskId}, Length:{DirectoryIdsLength}", task.Id,
					message.DirectoryIds.Length);
			}

			_taskRepository.Save(task);

			for (var i = 0; i < message.DirectoryIds.Length; i++)
			{
				var dirId = message.DirectoryIds[i];
				_documentService.ClearDirectory(dirId, message.User);
				// Percent uses the index before moving on, so it lags by one directory: with 4
				// directories it saves 0, 25, 50 and 75, and the final step sets 100.
				task.Percent = i * 100.0 / message.DirectoryIds.Length;
				_taskRepository.Save(task);
			}

			task.Percent = 100;
			task.Status = UserTaskStatus.Completed;
			_taskRepository.Save(task);
		}
		catch (Exception)
		{
			// Failed is saved before rethrowing so the stored task shows the error while the
			// exception still reaches the caller.
			task.Status = UserTaskStatus.Failed;
			_taskRepository.Save(task);
			throw;
		}
	}
}
