/*
 * Moves a set of directories under a target directory as one user task, saving a Processing,
 * Complete or Error status in the task repository. For each source, the owner is reassigned
 * according to the target's type. A name clash in the target is resolved by the copy rule: skip,
 * merge the contents into the existing directory and delete the source, or move under a copy name.
 * Without a clash the directory is simply reparented. Size recalculation messages go on the bus
 * for each former parent that still needs one and once for the target, and CopyDirectory does the
 * recursive merge.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Task = System.Threading.Tasks.Task;

namespace Storage.Server.Processing.Handlers;

public sealed class MoveDirectoryMessageHandler : IMessageHandler<MoveDirectoryMessage>
{
    private readonly IDirectoryService _directoryService;
    private readonly IDocumentService _documentService;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly ITaskRepository _taskRepository;
    private readonly ILogger _logger;
    private readonly ISingleRmqBus _bus;

    public MoveDirectoryMessageHandler(IDirectoryService directoryService,
        IDocumentService documentService,
        IDocumentDirectoryRepository documentDirectoryRepository,
        ITaskRepository taskRepository,
        ILogger<MoveDirectoryMessageHandler> logger,
        ISingleRmqBus bus)
    {
        _directoryService = directoryService;
        _documentService = documentService;
        _documentDirectoryRepository = documentDirectoryRepository;
        _taskRepository = taskRepository;
        _logger = logger;
        _bus = bus;
    }

    public void Handle(MoveDirectoryMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The task object from the message is updated in place and saved. Process saves it first,
        // so the Processing status is stored before any move.
        var task = message.Task;
        task.Status = UserTaskStatus.Processing;
        try
        {
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Start move taskId: {TaskId}; ToDirectoryId:{MessageToDirectoryId}", message.Task.Id, message.ToDirectoryId);

            Process(message);

            task.Status = UserTaskStatus.Complete;
            task.Percent = 100;
            _taskRepository.Save(task);

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("End move TaskId:{TaskId}; ToDirectoryId:{MessageToDirectoryId}", message.Task.Id, message.ToDirectoryId);
        }
        catch (System.Exception e)
        {
            // On failure the status becomes Error and is saved before the exception is rethrown.
            task.Status = UserTaskStatus.Error;
            _taskRepository.Save(task);
            Console.WriteLine(e);
            throw;
        }
    }

    private void Process(MoveDirectoryMessage message)
    {
        _taskRepository.Save(message.Task);
        var sourceDirs = _documentDirectoryRepository.GetByIds(message.Items);
        
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Move found dirs {Join}; toDirId: {MessageToDirectoryId}", string.Join(",", sourceDirs.Select(x=>x.Id)), message.ToDirectoryId);

        for (int i = 0; i < sourceDirs.Count; i++)
        {
            var sourceDir = sourceDirs[i];
            // When a source is the target itself, it is skipped and the remaining sources are
            // still moved.
            if (sourceDir.Id == message.ToDirectoryId)
                continue;
            
            // The target directory is loaded again for every source.
            var toDir = _directoryService.GetDirectory(message.ToDirectoryId);
            // Moving into an external user's directory hands ownership back to SourceOwnerId if
            // set, else AuthorId, else the current owner, and clears SourceOwnerId. Any other
            // target makes the requesting user the owner.
            if (toDir.Type == Storage.Server.Contracts.Files.DirectoryType.ExternalUser)
            {
                sourceDir.OwnerId = sourceDir.SourceOwnerId ?? sourceDir.AuthorId ?? sourceDir.OwnerId;
                sourceDir.SourceOwnerId = null;
            }
            else
            {
                sourceDir.OwnerId = message.User.Id;
            }

            // A directory of the same name already under the target is what brings the copy rule
            // into play.
            var existsDir = _documentDirectoryRepository.GetExists(message.ToDirectoryId, sourceDir.Name);
            
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Start move {DirectoryId} ToDirectoryId:{MessageToDirectoryId}; {MessageRule}; Name:{DirectoryName} ;isExists:{B}", sourceDir.Id, message.ToDirectoryId, message.Rule, sourceDir.Name, existsDir != null);
                       
            // Read before the move, so it still names the former parent for the size
            // recalculation.
            long? parentId = sourceDir.ParentId;
            bool needDel = true;
            if (existsDir != null)
            {
                switch (message.Rule)
                {
                    // Skip leaves the source in place and also skips the recalculation message for
                    // its parent.
                    case CopyRules.Skip:
                        continue;

                    // Merges the source's subtree into the existing directory, then deletes the
                    // source. A successful delete clears needDel, so no recalculation message is
                    // published for the former parent.
                    case CopyRules.Overwrite:
                        if (_logger.IsEnabled(LogLevel.Information))
                            _logger.LogInformation("Move Overwrite {DirectoryId}", sourceDir.Id);

                        CopyDirectory(sourceDir, existsDir.Id, null, message.Rule, message.ToDirectoryId);
                        if (_documentService.DeleteDirectory(sourceDir, message.User, true))
                        {
                            needDel = false;
                        }
                        break;

                    // Keeps both directories: the source gets a copy name generated against the
                    // target's contents and is then reparented under the target.
                    case CopyRules.CopyIfNewer:
                        if (_logger.IsEnabled(LogLevel.Information))
                            _logger.LogInformation("Move Copy {DirectoryId}", sourceDir.Id);

                        sourceDir.Name = _documentDirectoryRepository.GetCopyName(message.ToDirectoryId, sourceDir.Name);
                        _directoryService.ChangeParent(sourceDir, message.ToDirectoryId);
                        break;
                }
            }
            else
            {
                _directoryService.ChangeParent(sourceDir, message.ToDirectoryId);
            }

            // Also reached for a rule the switch does not handle, which leaves the directory under
            // its old parent.
            if (needDel && parentId.HasValue)
            {
                _bus.Publish(new RecalcDirectorySizeMessage()
                {
                    DirectoryId = parentId.Value,
                });
            }

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("End move {DirectoryId}", sourceDir.Id);
        }
        // Published once after the loop, even when every source was skipped.
        _bus.Publish(new RecalcDirectorySizeMessage()
        {
            DirectoryId = message.ToDirectoryId,
        });
    }

    /// <summary>
    /// Recursively recreates fromDirectory's direct child directories under toDirectoryId via
    /// GetOrAdd, descending into each one. Only then are fromDirectory's own documents copied, so
    /// deeper levels get their documents first.
    /// </summary>
    private void CopyDirectory(DocumentDirectory fromDirectory, long toDirectoryId, UserTask task, CopyRules rule, long rootDirId)
    {
        // Stops when the recursion reaches the target itself, which happens when the target lies
        // inside the tree being copied.
        if (fromDirectory.Id == rootDirId)
            return;
        
        var dirs = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory()
        {
            OnlyChildren = true,
            Ids = new[] { fromDirectory.Id }
        });

        for (int i = 0; i < dirs.Count; i++)
        {
            var dir = dirs[i];
            // A child that is the destination itself is not copied into itself.
            if (dir.Id != toDirectoryId)
            {
                var newDir = _documentService.GetOrAdd(toDirectoryId, dir, rule);
                _logger.LogWarning("Move dir From {FromDirectoryId} to:{ToDirectoryId}", fromDirectory.Id, toDirectoryId);
                
                // A null from GetOrAdd leaves this child and its whole subtree uncopied.
                if (newDir == null)
                {
                    _logger.LogWarning("Skip {FromDirectoryId} to:{ToDirectoryId}", fromDirectory.Id, toDirectoryId);
                    continue;
                }
                CopyDirectory(dir, newDir.Id, null, rule, rootDirId);

                if (task != null)
                {
                    // Progress is the share of children before the current one: with 4 children,
                    // finishing index 2 gives 100 × 2 / 4 = 50. Recursive calls pass null, so only
                    // a top-level call given a task reports progress.
                    task.Percent = (100d * i) / dirs.Count;
                    _taskRepository.Save(task);
                }
            }
        }

        _documentService.CopyDocuments(fromDirectory, toDirectoryId, rule);
    }
}
