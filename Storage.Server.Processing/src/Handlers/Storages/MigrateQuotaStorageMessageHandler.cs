/*
 * Migrates a quota's users to a target storage as a page-by-page walk that republishes its own
 * task message, keeping progress in the task Json. A quota task reads up to a page of affected
 * user ids after its cursor, registers one user migration child per id, publishes them, advances
 * the cursor and republishes itself. A user task does the same over the user's files, creating
 * file migration tasks and publishing a MigrateFileMessage for each. An empty page sets
 * EnumerationComplete and derives the task status from its children; a finished user task also
 * tries to close its parent.
 */
using System;
using System.Globalization;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.Messages.Migration;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserQuotas;

namespace Storage.Server.Processing.Handlers.Storages;

/// <summary>
/// Обработчик постраничного обхода квотного переноса и переноса одного пользователя.
/// </summary>
public sealed class MigrateQuotaStorageMessageHandler(
  ITaskRepository tasks, IUserQuotasRepository quotas, IFileRepository files, IUserRepository users,
  IUserQuotaService quotaService, ICustomerSettingsService settings,
  IStorageConfigurationRepository storageConfigurations, IBusManager bus,
  ILogger<MigrateQuotaStorageMessageHandler> logger) : IMessageHandler<MigrateQuotaStorageMessage>
{
  /// <summary>
  /// Any non-empty page leads to another pass and only an empty page ends the walk; e.g. 250 users
  /// take pages of 100, 100 and 50, then an empty fourth pass.
  /// </summary>
  private const int PageSize = 100;
  public void Handle(MigrateQuotaStorageMessage message)
  {
    ArgumentNullException.ThrowIfNull(message);
    var task = tasks.Get(message.TaskId);
    // Failed is final here; a Suspended task is left unchanged.
    if (task == null || task.Status is UserTaskStatus.Suspended
        or UserTaskStatus.Failed or UserTaskStatus.Completed)
    {
      return;
    }
    // Json carries both the inputs (quota, customer, storage ids) and the progress (Cursor,
    // SingleUserId, EnumerationComplete); a task of any other Type is read but nothing else
    // happens.
    var data = JsonConvert.DeserializeObject<QuotaStorageMigrationData>(task.Json)
               ?? throw new InvalidOperationException("Migration task has invalid Json");
    if (task.Type == UserTaskType.QuotaStorageMigration)
    {
      ProcessQuota(task, data);
      return;
    }
    if (task.Type == UserTaskType.UserStorageMigration)
    {
      ProcessUser(task, data);
    }
  }

  private void ProcessQuota(UserTask task, QuotaStorageMigrationData data)
  {
    // With SingleUserId there is one page: cursor 0 yields that user, the cursor is then set to
    // that id, and the next pass gets an empty array and ends.
    var users = data.SingleUserId.HasValue
      ? (data.Cursor == 0 ? [data.SingleUserId.Value] : Array.Empty<long>())
      : quotas.GetAffectedUserIds(data.QuotaId, data.CustomerId, data.Cursor, PageSize);
    if (users.Count == 0)
    {
      tasks.MergeJson(task.Id, "{\"EnumerationComplete\":true}", true);
      var summary = tasks.GetMigrationChildSummary(task.Id);
      // Active counts children not yet finished. With none, the task closes at 100 percent, as
      // CompletedWithErrors if any child erred; otherwise it stays InProgress and
      // TryCompleteParent closes it when the last user task finishes.
      tasks.SetMigrationStatusIfActive(task.Id, summary.Active == 0
        ? (summary.Errors > 0 ? UserTaskStatus.CompletedWithErrors : UserTaskStatus.Completed)
        : UserTaskStatus.InProgress, summary.Active == 0 ? 100 : task.Percent);
      return;
    }
    // The task is read again so a suspension made since the first read stops the walk before any
    // child is created.
    if (tasks.Get(task.Id)?.Status == UserTaskStatus.Suspended)
    {
      return;
    }
    var children = users.Select(userId => new UserTask
    {
      Type = UserTaskType.UserStorageMigration,
      Status = UserTaskStatus.New,
      ParentId = task.Id,
      UserId = userId,
      Json = JsonConvert.SerializeObject(new QuotaStorageMigrationData
      {
        QuotaId = data.QuotaId,
        CustomerId = data.CustomerId,
        SourceStorageId = data.SourceStorageId,
        TargetStorageId = data.TargetStorageId
      })
    }).ToArray();
    // Children are published by the Id on the objects the repository returns, which the locally
    // built tasks do not set.
    foreach (var child in tasks.RegisterMigrationChildren(children))
    {
      Publish(child.Id);
    }
    // The cursor becomes the last id of this page and comes back as data.Cursor on the next pass.
    tasks.AdvanceMigrationCursor(task.Id, users[^1]);
    tasks.SetMigrationStatusIfActive(task.Id, UserTaskStatus.InProgress, task.Percent);
    // Publish only logs a failure, so the walk then pauses with the cursor already advanced.
    Publish(task.Id);
  }

  /// <summary>
  /// Each guard failure suspends only this user task: missing or suspended parent, missing user, a
  /// user of another customer when CustomerId is nonzero, or a user whose current storage is not
  /// the target.
  /// </summary>
  private void ProcessUser(UserTask task, QuotaStorageMigrationData data)
  {
    var parent = task.ParentId is null ? null : tasks.Get(task.ParentId.Value);
    if (parent == null || parent.Status == UserTaskStatus.Suspended)
    {
      tasks.SetMigrationStatusIfActive(task.Id, UserTaskStatus.Suspended, task.Percent);
      return;
    }
    var user = users.Get(task.UserId);
    if (user == null || (data.CustomerId != 0 && user.CustomerId != data.CustomerId))
    {
      tasks.SetMigrationStatusIfActive(task.Id, UserTaskStatus.Suspended, task.Percent);
      return;
    }
    // Current storage comes from the user's quota, then the customer settings, then the default
    // configuration.
    var currentStorageId = quotaService.GetStorageId(user) ?? settings.Get(user.CustomerId)?.Storage?.Id
      ?? storageConfigurations.GetDefaultAsync().GetAwaiter().GetResult().Id;
    if (currentStorageId != data.TargetStorageId)
    {
      tasks.SetMigrationStatusIfActive(task.Id, UserTaskStatus.Suspended, task.Percent);
      return;
    }
    var page = files.GetMigrationFiles(task.UserId, data.TargetStorageId, data.Cursor, PageSize);
    if (page.Count == 0)
    {
      tasks.MergeJson(task.Id, "{\"EnumerationComplete\":true}", true);
      var summary = tasks.GetMigrationChildSummary(task.Id);
      tasks.SetMigrationStatusIfActive(task.Id, summary.Active == 0
        ? (summary.Errors > 0 ? UserTaskStatus.CompletedWithErrors : UserTaskStatus.Completed)
        : UserTaskStatus.InProgress, summary.Active == 0 ? 100 : task.Percent);
      if (summary.Active == 0)
      {
        TryCompleteParent(parent.Id);
      }
      return;
    }
    if (tasks.Get(parent.Id)?.Status == UserTaskStatus.Suspended
        || tasks.Get(task.Id)?.Status == UserTaskStatus.Suspended)
    {
      return;
    }
    var children = page.Select(file =>
    {
      var message = new MigrateFileMessage
      {
        FileId = file.Id,
        TargetStorageId = data.TargetStorageId,
        SourceStorageId = file.StorageId,
        FileName = file.Name,
        Size = file.Size
      };
      // DeviceUid holds the file id, and a non-null DeviceUid sends the file task down the lease
      // path of MigrateFileMessageHandler.
      return new UserTask
      {
        Type = UserTaskType.FileMigration,
        Status = UserTaskStatus.New,
        ParentId = task.Id,
        UserId = task.UserId,
        DeviceUid = file.Id.ToString(CultureInfo.InvariantCulture),
        Json = JsonConvert.SerializeObject(message)
      };
    }).ToArray();
    foreach (var child in tasks.RegisterMigrationChildren(children))
    {
      // File messages are rebuilt from each registered child's Json; a publish failure here leaves
      // Handle, unlike Publish, which logs it.
      bus.Publish(JsonConvert.DeserializeObject<MigrateFileMessage>(child.Json));
    }
    tasks.AdvanceMigrationCursor(task.Id, page[^1].Id);
    tasks.SetMigrationStatusIfActive(task.Id, UserTaskStatus.InProgress, task.Percent);
    Publish(task.Id);
  }

  /// <summary>
  /// Closes the quota task only while it is New or InProgress, its Json marks enumeration complete
  /// and no child is active; otherwise it is left for the quota task's empty-page pass or a later
  /// user task.
  /// </summary>
  private void TryCompleteParent(long parentId)
  {
    var parent = tasks.Get(parentId);
    if (parent == null || parent.Status is not UserTaskStatus.New
      and not UserTaskStatus.InProgress)
    {
      return;
    }
    var progress = JsonConvert.DeserializeObject<QuotaStorageMigrationData>(parent.Json);
    if (progress?.EnumerationComplete != true)
    {
      return;
    }
    var summary = tasks.GetMigrationChildSummary(parentId);
    if (summary.Active == 0)
    {
      tasks.SetMigrationStatusIfActive(parentId,
        summary.Errors > 0 ? UserTaskStatus.CompletedWithErrors : UserTaskStatus.Completed, 100);
    }
  }

  private void Publish(long taskId)
  {
    try
    {
      bus.Publish(new MigrateQuotaStorageMessage { TaskId = taskId });
    }
    catch (Exception exception)
    {
      logger.LogWarning(exception, "Публикация переноса отложена: TaskId={TaskId}", taskId);
    }
  }
}
