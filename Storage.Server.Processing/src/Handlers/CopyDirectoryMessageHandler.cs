/*
 * Copies a set of directories into a target directory as a user task, recursing through
 * subdirectories and copying categories and then documents at each level. Handle saves the task as
 * Run, calls Process, and saves Completed at 100 percent, or Failed followed by a rethrow. Process
 * copies each requested directory and, when the message has a user, builds user-action records for
 * each directory that gets a result. The records are saved in one batch at the end. Progress
 * percent is updated only while the direct children of each top-level directory are being copied.
 */
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Categories;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Processing.Handlers;

/// <summary>
///     Handler. CopyDirectoryMessageHandler
/// </summary>
public sealed class CopyDirectoryMessageHandler: IMessageHandler<CopyDirectoryMessage>
{
	private readonly ICategoryService         _categoryService;
	private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
	private readonly IDocumentService         _documentService;
	private readonly ILogger                  _logger;
	private readonly ITaskRepository          _taskRepository;
	private readonly IUserActionService       _userActionService;

	public CopyDirectoryMessageHandler(
		IDocumentService documentService,
		IDocumentDirectoryRepository documentDirectoryRepository,
		ITaskRepository taskRepository,
		ILogger<CopyDirectoryMessageHandler> logger,
		IUserActionService userActionService,
		ICategoryService categoryService)
	{
		_documentService = documentService;
		_documentDirectoryRepository = documentDirectoryRepository;
		_taskRepository = taskRepository;
		_logger = logger;
		_userActionService = userActionService;
		_categoryService = categoryService;
	}

	public void Handle(CopyDirectoryMessage message)
	{
		ArgumentNullException.ThrowIfNull(message, nameof(message));
		var task = message.Task;
		task.Status = UserTaskStatus.Run;
		try
		{
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Copy start task: {MessageTaskId}", task.Id);
			}

			_taskRepository.Save(task);
			Process(message);

			task.Status = UserTaskStatus.Completed;
			task.Percent = 100;
			_taskRepository.Save(task);
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Copy end task: {MessageTaskId}", task.Id);
			}
		}
		catch (Exception e)
		{
			task.Status = UserTaskStatus.Failed;
			_taskRepository.Save(task);
			_logger.LogError(e, "{EMessage}", e.Message);
			throw;
		}
	}

	private void Process(CopyDirectoryMessage message)
	{
		// The task is saved again here, after Handle already saved it as Run.
		_taskRepository.Save(message.Task);

		var directories = _documentDirectoryRepository.GetByIds(message.Items);
		var actions = new List<UserActionData>();
		foreach (var fromDirectory in directories)
		{
			// "empty" is logged when the message has no user.
			_logger.LogInformation("Start copy directory:{DirectoryId} to: {MessageToDirectoryId} by user: {ToString}",
				fromDirectory.Id, message.ToDirectoryId, message.User?.Id.ToString() ?? "empty");

			// resultDirectory is the source itself when source and target are the same, and null
			// when GetOrAdd returned nothing.
			CopyDirectory(fromDirectory, message.ToDirectoryId, message.Task, message, out var resultDirectory);
			if (message.User != null && resultDirectory != null)
			{
				// Each copied directory yields a main action on the source, plus additional
				// actions on the source's parent and, unless source equals target, on the new
				// directory.
				var actionBase = new UserActionData
				{
					UserId = message.User.Id,
					Type = UserActionType.CopyDirectory,
					EntityType = EntityTypes.Folder,
					EntityId = fromDirectory.Id,
					CustomerId = message.User.CustomerId,
					Date = DateTime.UtcNow,
					Obj = new DirectoryUserActionJson
					{
						Context = message.User.ApiContext, DirectoryId = fromDirectory.Id, Name = fromDirectory.Name,
						ToDirectoryId = resultDirectory.Id, ToDirectoryName = resultDirectory.Name
					}
				};
				actions.Add(actionBase);

				var parentDir = actionBase.Clone();
				parentDir.EntityType = EntityTypes.Folder;
				parentDir.EntityId = fromDirectory.ParentId;
				parentDir.IsAdditional = true;
				actions.Add(parentDir);

				// When source equals target, resultDirectory is the source, so a third record
				// would repeat the first entity.
				if (fromDirectory.Id != message.ToDirectoryId)
				{
					var toDir = actionBase.Clone();
					toDir.EntityId = resultDirectory.Id;
					toDir.IsAdditional = true;
					actions.Add(toDir);
				}
			}
		}

		// save copy actions
		if (actions.FastAny())
		{
			// Saved once after the loop; nothing is saved when there is no user or every copy was
			// skipped.
			_userActionService.Save(actions);
		}
	}

	/// <summary>
	/// Recursive: the task is passed only at the top level, so nested calls get null and do not
	/// report progress.
	/// </summary>
	private void CopyDirectory(DocumentDirectory fromDirectory, long toDirectoryId, UserTask? task,
		CopyDirectoryMessage message,
		out DocumentDirectory toDirectory)
	{
		toDirectory = fromDirectory;
		// Compares with the message's target, not the toDirectoryId parameter, so at every depth a
		// directory that is the overall target is not copied into itself.
		if (fromDirectory.Id == message.ToDirectoryId)
		{
			return;
		}

		var resultDirectory = _documentService.GetOrAdd(toDirectoryId, fromDirectory, message.Rule);
		toDirectory = resultDirectory;
		if (resultDirectory == null)
		{
			// Returns without copying subdirectories, categories or documents for this source.
			_logger.LogWarning("Skip {FromDirectoryId} to:{ToDirectoryId}", fromDirectory?.Id, toDirectoryId);
			return;
		}

		if (message.User != null)
		{
			_categoryService.CopyCategories(fromDirectory.Id, resultDirectory.Id, EntityTypes.Folder, message.User);
		}


		// OnlyChildren limits this to direct children; deeper levels are reached through the
		// recursion.
		var sub = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
		{
			OnlyChildren = true, Ids = new[] { fromDirectory.Id }
		});
		for (var i = 0; i < sub.Count; i++)
		{
			var directory = sub[i];
			// A child that is the current destination is skipped, so copying a folder into its own
			// subfolder does not recurse into the copy.
			if (directory.Id == toDirectoryId)
			{
				continue;
			}

			CopyDirectory(directory, resultDirectory.Id, null, message, out _);
			if (task != null)
			{
				// Set after copying child i, so with 4 children it saves 0, 25, 50 and 75; it
				// restarts for each top-level directory, and Handle sets 100 at the end.
				task.Percent = 100d * i / sub.Count;
				_taskRepository.Save(task);
			}
		}

		// Documents of this directory are copied only after all its subdirectories.
		_documentService.CopyDocuments(fromDirectory, resultDirectory.Id, message.Rule);
	}
}
