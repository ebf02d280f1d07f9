/*
 * Copies a set of folders into a target folder as a user task and records user actions for each
 * copied folder. Handle marks the task Run and calls Process, then sets Completed at 100 percent,
 * or saves Error and rethrows. Process loads the folders named in the message and passes each one
 * to CopyDirectory, which recurses depth-first. At each level it gets or creates the matching
 * folder under the target, copies the child folders into it, and then copies that folder's
 * documents. After all copies, the collected actions are saved in one call.
 */
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Processing.Handlers;

public sealed class CopyDirectoryMessageHandler : IMessageHandler<CopyDirectoryMessage>
{
    private readonly IDocumentService _documentService;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly ITaskRepository _taskRepository;
    private readonly ILogger _logger;
    private readonly IUserActionService _userActionService;

    public CopyDirectoryMessageHandler(IDocumentService documentService,
        IDocumentDirectoryRepository documentDirectoryRepository, ITaskRepository taskRepository,
        ILogger<CopyDirectoryMessageHandler> logger, IUserActionService userActionService)
    {
        _documentService = documentService;
        _documentDirectoryRepository = documentDirectoryRepository;
        _taskRepository = taskRepository;
        _logger = logger;
        _userActionService = userActionService;
    }

    public void Handle(CopyDirectoryMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var task = message.Task;

        task.Status = UserTaskStatus.Run;

        try
        {
            if (_logger.IsEnabled(LogLevel.Information)) 
                _logger.LogInformation("Copy start task: {MessageTaskId}", task.Id);

            _taskRepository.Save(task);

            Process(message);

            task.Status = UserTaskStatus.Completed;
            task.Percent = 100;

            _taskRepository.Save(task);

            if (_logger.IsEnabled(LogLevel.Information)) 
                _logger.LogInformation("Copy end task: {MessageTaskId}", task.Id);
        }
        catch (Exception e)
        {
            task.Status = UserTaskStatus.Error;

            _taskRepository.Save(task);

            _logger.LogError(e, "{EMessage}", e.Message);

            throw;
        }
    }

    private void Process(CopyDirectoryMessage message)
    {
        _taskRepository.Save(message.Task);

        var copyItems = _documentDirectoryRepository.Get(message.Items);

        var actions = new List<UserActionData>();

        foreach (var directory in copyItems)
        {
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Start copy directory:{DirectoryId} to: {MessageToDirectoryId} by user: {ToString}", 
                    directory.Id, message.ToDirectoryId, message.User?.Id.ToString() ?? "empty");

            // toDirectory receives the created copy, or the source folder itself when it is the
            // target, or null when GetOrAdd returned nothing.
            CopyDirectory(directory, message.ToDirectoryId, message.Task, message, out var toDirectory);

            // Actions are recorded only when there is a user and a resulting folder, so a skipped
            // copy adds none.
            if (message.User != null && toDirectory != null)
            {
                var primaryActionData = new UserActionData
                {
                    UserId = message.User.Id,
                    Type = UserActionType.CopyDocumentOrFolder,
                    EntityType = EntityTypes.Folder,
                    EntityId = directory.Id,
                    CustomerId = message.User.CustomerId,
                    Date = DateTime.UtcNow,
                    Obj = new DirectoryUserActionJson
                    {
                        Context = message.User.ApiContext,
                        DirectoryId = directory.Id,
                        Name = directory.Name,
                        ToDirectoryId = toDirectory.Id,
                        ToDirectoryName = toDirectory.Name
                    }
                };

                actions.Add(primaryActionData);

                // Besides the primary action, an additional clone is recorded against the source
                // folder's parent.
                var primaryFromFolderActionData = primaryActionData.Clone();
                primaryFromFolderActionData.EntityType = EntityTypes.Folder;
                primaryFromFolderActionData.EntityId = directory.ParentId;
                primaryFromFolderActionData.IsAdditional = true;
                
                actions.Add(primaryFromFolderActionData);
                
                // A third action against the destination is added unless the source folder is the
                // target itself; in that case toDirectory is the source and no copy was made.
                if (directory.Id != message.ToDirectoryId)
                {
                    var primaryToFolderActionData = primaryActionData.Clone();
                    primaryToFolderActionData.EntityId = toDirectory.Id;
                    primaryToFolderActionData.IsAdditional = true;
                    actions.Add(primaryToFolderActionData);
                }
            }
        }

        // All actions go out in one Save, and nothing is saved when none were recorded.
        if (actions.FastAny())
            _userActionService.Save(actions);
    }

    private void CopyDirectory(DocumentDirectory fromDirectory, long toDirectoryId, UserTask? task, CopyDirectoryMessage message,
        out DocumentDirectory toDirectory)
    {
        // Defaults the out value so that the early return still hands back a folder.
        toDirectory = fromDirectory;

        // Compared against the message's top-level target at every depth, so the target folder is
        // never copied into itself even when it lies inside the source tree.
        if (fromDirectory.Id == message.ToDirectoryId)
            return;

        // The returned folder becomes the parent for this folder's children and documents; Rule is
        // passed through unchanged.
        var directory = _documentService.GetOrAdd(toDirectoryId, fromDirectory, message.Rule);

        toDirectory = directory;

        if (directory == null)
        {
            _logger.LogWarning("Skip {FromDirectoryId} to:{ToDirectoryId}", fromDirectory?.Id, toDirectoryId);
            return;
        }

        // Loads only the direct children of the source folder; deeper levels come from the
        // recursive calls.
        var children = _documentDirectoryRepository.Get(new GetDocumentDirectory { OnlyChildren =true, Ids = [fromDirectory.Id]});

        for (int i = 0; i < children.Count; i++)
        {
            var item = children[i];
            // Skips a child that is the current destination, e.g. copying folder A into its own
            // subfolder B does not copy B into the new copy of A under B.
            if (item.Id != toDirectoryId)
            {
                // Recursive calls pass a null task, so only the top-level loop reports progress.
                CopyDirectory(item, directory.Id, null, message, out var _);

                if (task != null)
                {
                    // Uses the index of the child just copied, so with 4 children the saved values
                    // are 0, 25, 50 and 75; this restarts for each folder in the message, and
                    // Handle sets 100 at the end.
                    task.Percent = 100d * i / children.Count;
                    _taskRepository.Save(task);
                }
            }
        }
        
        // Documents are copied only after all subfolders, into the new folder.
        _documentService.CopyDocuments(fromDirectory, directory.Id, message.Rule);
    }
}
