/*
 * Polls the recognition service for each in-progress document recognition user task and updates
 * the task from the reported status. Task data is stored as JSON on the task. It is read, checked
 * for the Processing stage and a tracking id, and written back only when recognition completes. A
 * completed task is saved and then published as a RecognitionDocumentProcessingMessage for the
 * next stage. A failure with one task marks only that task as Error, and the loop goes on.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.Messages.RecognitionDocument;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Contracts.UserTasks.RecognitionDocument;
using Storage.Server.Services.RecognitionDocument;
using Storage.Server.Services.RecognitionDocument.Entities;

namespace Storage.Server.Processing.Commands;

public sealed class RecognitionDocumentCheckingCommand : ICommand
{
    //Inject
    private readonly ITaskRepository _taskRepository;
    private readonly IRecognitionDocumentService _recognitionDocumentService;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger _logger;

    #region ICommand methods

    public RecognitionDocumentCheckingCommand(
        ITaskRepository taskRepository,
        ISingleRmqBus singleRmqBus,
        IRecognitionDocumentService recognitionDocumentService,
        ILoggerFactory loggerFactory)
    {
        _taskRepository = taskRepository;
        _singleRmqBus = singleRmqBus;
        _recognitionDocumentService = recognitionDocumentService;
        _logger = loggerFactory.CreateLogger<RecognitionDocumentCheckingCommand>();
    }


    public void Execute()
    {
        // A null repository result becomes an empty list, so the loop does nothing. Only
        // InProgress tasks are checked, so a task set to Error is not polled again.
        List<UserTask> tasks = _taskRepository.GetTasksByType(UserTaskType.RecognitionDocument)
            ?.Where(x => x.Status == UserTaskStatus.InProgress)?.ToList() ?? new List<UserTask>(0);

        foreach (UserTask userTask in tasks)
        {
            try
            {
                // Tasks without task data, outside the Processing (recognition) stage, or without a tracking id
                // are skipped and not saved.
                if (userTask.Json == null) continue;
                var data = JsonConvert.DeserializeObject<RecognitionDocumentTaskData>(userTask.Json);

                if (data == null) continue;
                if (data.RecognitionStage != RecognitionStage.Processing) continue;
                if (!data.TaskTrackId.HasValue) continue;

                // The async status call is blocked on, so tasks are checked one after another on
                // this thread. An exception from the call goes to this task's catch block.
                RecognitionDocumentTaskResult res = _recognitionDocumentService
                    .GetStatus(data.TaskTrackId.Value)
                    .GetAwaiter()
                    .GetResult();

                if (res != null)
                {
                    // Status is reset to InProgress before the switch. Only the Error case
                    // overrides it, and any other TaskTrackStatus value leaves the task otherwise
                    // unchanged.
                    userTask.Status = UserTaskStatus.InProgress;
                    switch (res.Status)
                    {
                        case TaskTrackStatus.Processing:
                            userTask.Percent = res.Progress;
                            break;
                        case TaskTrackStatus.Completed:
                            // Completion is shown as 99 while the result is pending. Only this
                            // case changes the task data, so the new stage and result file are
                            // serialized back into Json here.
                            userTask.Percent = 99;
                            data.RecognitionStage = RecognitionStage.ResultPending;
                            data.ResultFile = res.ResultFile;
                            userTask.Json = JsonConvert.SerializeObject(data);
                            break;
                        case TaskTrackStatus.Error:
                            userTask.Message = res.Message;
                            userTask.Status = UserTaskStatus.Error;
                            break;
                    }
                }

                // The task is saved even when the service returned null, and is then stored
                // unchanged.
                _taskRepository.Save(userTask);

                // Only reached in the same run that switched the stage, because tasks already in
                // ResultPending are skipped above.
                if (data.RecognitionStage == RecognitionStage.ResultPending)
                {
                    // The saved task travels in the message together with its user and the target
                    // directory taken from the task data.
                    _singleRmqBus.Publish(new RecognitionDocumentProcessingMessage
                    {
                        UserId = userTask.UserId,
                        ToDirectoryId = data.ToDirectoryId,
                        Task = userTask
                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error during recognition document checking process, {ExMessage}", e.Message);
                // The task is marked as failed with the exception text and saved, so the error is
                // kept without stopping the other tasks.
                userTask.Status = UserTaskStatus.Error;
                userTask.Message = e.Message;
                _taskRepository.Save(userTask);
            }
        }
    }

    public void Dispose()
    {
    }

    #endregion
}
