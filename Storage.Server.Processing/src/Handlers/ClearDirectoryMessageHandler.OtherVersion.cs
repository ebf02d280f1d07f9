/*
 * Clears each directory listed in a ClearDirectoryMessage for the message's user and reports
 * progress on the message's task, saving the task after every directory. The task goes to Run,
 * then to Completed at 100 percent, or to Error when any step throws, in which case the exception
 * is rethrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Handlers;

public sealed class ClearDirectoryMessageHandler : IMessageHandler<ClearDirectoryMessage>
{
    private readonly ITaskRepository _taskRepository;
    private readonly IDocumentService _documentService;
    private readonly ILogger _logger;

    public ClearDirectoryMessageHandler(ITaskRepository taskRepository, IDocumentService documentService,
        ILogger<ClearDirectoryMessageHandler> logger)
    {
        _taskRepository = taskRepository;
        _documentService = documentService;
        _logger = logger;
    }

    public void Handle(ClearDirectoryMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var task = message.Task;

        task.Status = UserTaskStatus.Run;

        try
        {
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Clear started {MessageTaskId}, Length:{DirectoryIdsLength}", task.Id, message.DirectoryIds.Length);

            _taskRepository.Save(task);

            for (int i = 0; i < message.DirectoryIds.Length; i++)
            {
                long directoryId = message.DirectoryIds[i];

                _documentService.ClearDirectory(directoryId, message.User);

                // Progress uses the index of the directory just cleared, so with 4 ids the saved
                // values are 0, 25, 50 and 75; the final 100 is set after the loop.
                task.Percent = (i * 100d) / message.DirectoryIds.Length;

                _taskRepository.Save(task);
            }

            // With an empty id list the loop is skipped and the task goes straight to 100 and
            // Completed.
            task.Percent = 100;
            task.Status = UserTaskStatus.Completed;
            _taskRepository.Save(task);
        }
        catch (Exception)
        {
            // Error is saved before rethrowing so the stored task does not stay in Run.
            task.Status = UserTaskStatus.Error;
            _taskRepository.Save(task);
            throw;
        }
    }
}
