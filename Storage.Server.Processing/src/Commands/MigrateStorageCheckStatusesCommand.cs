/*
 * Advances storage migration tasks kept in the task repository. RecoverQuotaMigrations runs first.
 * It pages through pending migration tasks by id, republishes file migration and quota enumeration
 * messages, and updates the status and percent of quota migrations from summaries of their
 * children. Execute then checks each in-progress MigrateStorage task. If no child file task is
 * still New or InProgress, the parent is closed. Otherwise each in-progress child whose file
 * already sits on the target storage is marked Complete, and the parent's percent is recalculated.
 */
using System;
using System.Linq;
using Bsa.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Services.Files;
using Storage.Server.Contracts.Messages.Migration;
using Storage.Server.Contracts.UserTasks;
using Bsa.Msa.RabbitMq.Core.Interfaces;

namespace Storage.Server.Processing.Commands;

public sealed class MigrateStorageCheckStatusesCommand : ICommand
{
    private readonly ITaskRepository _taskRepository;
    private readonly IFileService _fileService;
    private readonly IBusManager _busManager;
    private readonly ILogger<MigrateStorageCheckStatusesCommand> _logger;

    public MigrateStorageCheckStatusesCommand(ITaskRepository taskRepository, IFileService fileService, IBusManager busManager, ILogger<MigrateStorageCheckStatusesCommand> logger)
    {
        _taskRepository = taskRepository;
        _fileService = fileService;
        _busManager = busManager;
        _logger = logger;
    }

    public void Execute()
    {
        RecoverQuotaMigrations();

        var tasks = _taskRepository.GetTasksByType(UserTaskType.MigrateStorage)
            .Where(x => x.Status == UserTaskStatus.InProgress);

        foreach (var task in tasks)
        {
            var fileTasks = _taskRepository.GetTasksByParentId(task.Id);

            var pendingFiles = fileTasks.Where(file => file.Status is UserTaskStatus.New or UserTaskStatus.InProgress).ToList();

            // Every child that is not New or InProgress counts as processed, Failed ones included.
            var processedFilesCount = fileTasks.Count - pendingFiles.Count;

            // A task with no child tasks also lands here and is marked Complete at 100.
            if (!pendingFiles.Any())
            {
                var hasError = fileTasks.Any(task => task.Status == UserTaskStatus.Failed);
                
                task.Status = hasError ? UserTaskStatus.Error : UserTaskStatus.Complete;
                task.Percent = 100;
                
                _taskRepository.Save(task);
                continue;
            }

            // Only the target storage id (To) from the parent's message is used below.
            var migrateStorageCommand = JsonConvert.DeserializeObject<MigrateStorageMessage>(task.Json);

            foreach (var fileTask in fileTasks.Where(task => task.Status == UserTaskStatus.InProgress))
            {
                var migrateFileCommand = JsonConvert.DeserializeObject<MigrateFileMessage>(fileTask.Json);
                
                var (stream, file) = _fileService.Get(migrateFileCommand.FileId);
                // The stream is disposed at the end of each iteration whether or not the file
                // matches; a null stream is allowed by using.
                using var fileStream = stream;

                if (stream != null && file != null)
                {
                    // Files not yet on the target stay InProgress and are checked again on a later
                    // run.
                    if (file.StorageId == migrateStorageCommand.To)
                    {
                        fileTask.Status = UserTaskStatus.Complete;
                        
                        _taskRepository.Save(fileTask);
                        processedFilesCount++;
                    }
                }
            }

            // For example, 10 children with 6 already finished and 2 confirmed here give 8 / 10 *
            // 100 = 80. The count is never zero here because pendingFiles is non-empty.
            double percent = Convert.ToDouble(processedFilesCount) / Convert.ToDouble(fileTasks.Count) * 100d;
            task.Percent = Math.Round(percent, 2);
            
            _taskRepository.Save(task);
        }
    }

    /// <summary>
    /// Pages through the data by id: each page starts after the last id seen, 200 tasks at a time,
    /// until a page is empty or short.
    /// </summary>
    private void RecoverQuotaMigrations()
    {
        var lastTaskId = 0L;

        while (true)
        {
            var tasks = _taskRepository.GetPendingMigrationTasks(lastTaskId, 200);
            if (tasks.Count == 0)
            {
                return;
            }

            foreach (var task in tasks)
            {
                // Set before the try block, so a task that throws is still passed over by the next
                // page query and cannot stall paging.
                lastTaskId = task.Id;

                try
                {
                    if (task.Type == UserTaskType.MigrateFile)
                    {
                        var fileCommand = JsonConvert.DeserializeObject<MigrateFileMessage>(task.Json);
                        if (fileCommand != null)
                        {
                            // When the stored message carries a different TaskId, it is corrected
                            // in memory and merged back into the task's Json, so later recoveries
                            // publish the right id.
                            if (fileCommand.TaskId != task.Id)
                            {
                                fileCommand.TaskId = task.Id;
                                _taskRepository.MergeJson(task.Id, JsonConvert.SerializeObject(new { TaskId = task.Id }), false);
                            }

                            _busManager.Publish(fileCommand);
                        }

                        // MigrateFile tasks never reach the quota handling below, even when their
                        // Json deserializes to null.
                        continue;
                    }

                    var data = JsonConvert.DeserializeObject<QuotaStorageMigrationData>(task.Json);
                    // Missing data or an unfinished enumeration republishes the quota migration
                    // message and leaves the status untouched.
                    if (!(data?.EnumerationComplete ?? false))
                    {
                        _busManager.Publish(new MigrateQuotaStorageMessage { TaskId = task.Id });
                        continue;
                    }

                    var summary = _taskRepository.GetMigrationChildSummary(task.Id);
                    // ProcessFiles tasks take their percent from per-file progress, but completion
                    // is still decided by the child summary.
                    var progressSummary = task.Type == UserTaskType.MigrateQuotaStorageProcessFiles
                        ? _taskRepository.GetMigrationProcessFileSummary(task.Id)
                        : summary;
                    // The percent is capped at 99 while children are active. For example, 999.9 of
                    // 1000 bytes rounds to 99.99 and is shown as 99. Zero total bytes gives 0.
                    var percent = progressSummary.TotalBytes == 0
                        ? 0
                        : Math.Min(99, Math.Round(progressSummary.DoneBytes * 100d / progressSummary.TotalBytes, 2));

                    // With no active children, the task finishes as Error if any child failed,
                    // otherwise as Complete.
                    if (summary.Active == 0)
                    {
                        _taskRepository.SetMigrationStatusIfActive(
                            task.Id,
                            summary.Errors > 0 ? UserTaskStatus.Error : UserTaskStatus.Complete,
                            100);
                    }
                    else
                    {
                        _taskRepository.SetMigrationStatusIfActive(task.Id, UserTaskStatus.InProgress, percent);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one task is logged and the loop moves on to the next.
                    _logger.LogWarning(ex, "Не удалось восстановить перенос: TaskId={TaskId}", task.Id);
                }
            }

            // A short page is the last one, which saves an extra query that would return nothing.
            if (tasks.Count < 200)
            {
                return;
            }
        }
    }

    public void Dispose()
    {
    }
}
