/*
 * Deletes the directories listed in a message one by one, keeping the attached user task's status
 * and progress saved through the task repository. The task moves to ExecutionByUser and gets a new
 * percent after each directory. It ends as Complete or, on any exception, as Failed, and the
 * exception is then rethrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.Documents;
using System;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Processing.Handlers;

public sealed class DeleteDirectoryMessageHandler : IMessageHandler<DeleteDirectoryMessage>
{
    private readonly ITaskRepository _taskRepository;
    private readonly IDocumentService _documentService;
    private readonly ILogger _logger;

    public DeleteDirectoryMessageHandler(
        ITaskRepository taskRepository,
        IDocumentService documentService,
        ILogger<DeleteDirectoryMessageHandler> logger)
    {
        _taskRepository = taskRepository;
        _documentService = documentService;
        _logger = logger;
    }

    public void Handle(DeleteDirectoryMessage message)
    {
        ArgumentNullException.ThrowIfNull(message, nameof(message));
        
        var task = message.Task;
        // This status is first persisted by the Save inside the try, so even a failure of that
        // save reaches the Failed branch.
        task.Status = UserTaskStatus.ExecutionByUser;

        try
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Delete started {MessageTaskId}, Length:{DirectoryIdsLength}, {Join}", task.Id, message.DirectoryIds.Length, string.Join(",", message.DirectoryIds));
            }

            _taskRepository.Save(task);

            for (var index = 0; index < message.DirectoryIds.Length; index++)
            {
                var directoryId = message.DirectoryIds[index];
                _documentService.DeleteDirectory(directoryId, message.User, message.IsFullDelete);

                // Percent is computed from the index before the current step is counted. With 4
                // directories it reads 0, 25, 50 and 75, and it reaches 100 only below.
                task.Percent = (index * 100) / (double)message.DirectoryIds.Length;
                _taskRepository.Save(task);
            }

            // With an empty id list the loop is skipped, and the task goes straight to 100 percent
            // and Complete.
            task.Percent = 100;
            task.Status = UserTaskStatus.Complete;
            _taskRepository.Save(task);
        }
        catch (Exception ex)
        {
            // Update task status before rethrow
            task.Status = UserTaskStatus.Failed;
            _taskRepository.Save(task);

            _logger.LogError(ex, "Delete directory by task {TaskId} error", message.Task.Id);

            throw;
        }
    }
}
