/*
 * Runs one file migration task from a queue message. It skips tasks that are missing, suspended or
 * completed, or whose parent or grandparent is suspended; it then moves the file through
 * IFileMigrationService and records Completed or Failed. Tasks with a DeviceUid take a lease path:
 * a random token is claimed in the repository, a background loop renews the lease while
 * MigrateFile runs, and FinishMigrationFile writes the result under that token. Other tasks are
 * marked InProgress and saved, migrated without a lease, then saved with the final status, message
 * and retry count. Any exception ends the task as Failed and is logged, not rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages.Migration;
using Storage.Server.Contracts.Services.Files;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Processing.Handlers.Storages;

/// <summary>
/// Обработчик сообщения переноса файла
/// </summary>
public sealed class MigrateFileMessageHandler(IFileMigrationService fileMigrationService,
  ITaskRepository taskRepository, ILoggerFactory loggerFactory)
  : IMessageHandler<MigrateFileMessage>
{
  private readonly ILogger<MigrateFileMessageHandler> _logger = loggerFactory.CreateLogger<MigrateFileMessageHandler>();

  /// <summary>
  /// Обработка сообщения
  /// </summary>
  /// <param name="message">Обрабатываемое сообщение</param>
  public void Handle(MigrateFileMessage message)
  {
    ArgumentNullException.ThrowIfNull(message);
    var task = taskRepository.Get(message.TaskId);

    // Only Suspended and Completed stop here, so a task left Failed by an earlier delivery is
    // migrated again when its message arrives.
    if (task == null || task.Status == UserTaskStatus.Suspended || task.Status == UserTaskStatus.Completed)
    {
      return;
    }
    if (task.ParentId is not null)
    {
      var parent = taskRepository.Get(task.ParentId.Value);
      // Suspension is checked two levels up, matching file task, then user task, then quota task;
      // a suspended ancestor above the grandparent is not seen.
      var grand = parent?.ParentId is not null ? taskRepository.Get(parent.ParentId.Value) : null;
      if (parent?.Status == UserTaskStatus.Suspended || grand?.Status == UserTaskStatus.Suspended)
      {
        return;
      }
    }
    string leaseToken = null;
    try
    {
      if (task.DeviceUid != null)
        {
          leaseToken = Guid.NewGuid().ToString("N");
          // When the claim is refused, this delivery returns without touching the task.
          if (!taskRepository.TryClaimMigrationFile(task.Id, leaseToken))
          {
            return;
          }
        }
      else
      {
        task.Status = UserTaskStatus.InProgress;
        taskRepository.Save(task);
      }
      // The out variable declared in the first arm is in scope for the second arm too, so either
      // way migrationFailureReason holds the reason.
      var isMigrateComplete = leaseToken != null
        ? MigrateWithHeartbeat(message, leaseToken, out var migrationFailureReason)
        : fileMigrationService.MigrateFile(message.FileId, message.TargetStorageId, out migrationFailureReason);
      var finalStatus = isMigrateComplete ? UserTaskStatus.Completed : UserTaskStatus.Failed;
      if (leaseToken != null)
      {
        taskRepository.FinishMigrationFile(task.Id, leaseToken, finalStatus, isMigrateComplete ? null : migrationFailureReason);
      }
      else
      {
        task.Status = finalStatus;
        task.Message = isMigrateComplete ? null : migrationFailureReason;
        if (!isMigrateComplete)
        {
          // On this path Retry grows by one per failed attempt.
          task.Retry += 1;
        }
        taskRepository.Save(task);
      }
    }
    catch (Exception exception)
    {
      if (leaseToken != null)
      {
        taskRepository.FinishMigrationFile(task.Id, leaseToken, UserTaskStatus.Failed, "Ошибка переноса файла");
      }
      else
      {
        task.Status = UserTaskStatus.Failed;
        task.Retry += 1;
        task.Message = "Ошибка переноса файла";
        taskRepository.Save(task);
      }
      _logger.LogError(exception, "Ошибка переноса: TaskId={TaskId}, FileId={FileId}", task.Id, message.FileId);
    }
  }

  /// <summary>
  /// The first renewal comes one minute after start, then one each minute. A false renewal ends the
  /// loop for good, while a thrown renewal is only logged and the loop goes on. The finally block
  /// cancels the timer and waits for the loop, so no renewal runs after this method returns or
  /// throws.
  /// </summary>
  private bool MigrateWithHeartbeat(MigrateFileMessage message, string leaseToken, out string failureReason)
  {
    using var cancellation = new CancellationTokenSource();
    var heartbeat = Task.Run(async () =>
    {
      using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1d));
      try
      {
        while (await timer.WaitForNextTickAsync(cancellation.Token).ConfigureAwait(false))
        {
          try
          {
            if (!taskRepository.RenewMigrationFileLease(message.TaskId, leaseToken))
            {
              return;
            }
          }
          catch (Exception exception)
          {
            _logger.LogWarning(exception, "Не удалось продлить перенос: TaskId={TaskId}", message.TaskId);
          }
        }
      }
      catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
      {
      }
    });
    try
    {
      return fileMigrationService.MigrateFile(message.FileId, message.TargetStorageId, message.TaskId,
        leaseToken, out failureReason);
    }
    finally
    {
      cancellation.Cancel();
      heartbeat.GetAwaiter().GetResult();
    }
  }
}
