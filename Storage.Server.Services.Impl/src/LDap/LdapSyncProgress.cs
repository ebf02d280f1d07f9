using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Keeps the progress of a directory sync task (its <see cref="LdapSyncTaskData"/> JSON, status and
/// percent) in step while GetUserByLdapMessageHandler runs. Progress is a report only: a failed
/// write is logged and never stops the sync.
/// </summary>
public static class LdapSyncProgress
{
    /// <summary>
    /// Marks the task as started.
    /// </summary>
    public static void Start(ITaskRepository taskRepository, long taskId, ILogger logger)
    {
        Run(logger, taskId, () => taskRepository.SetStatus(taskId, UserTaskStatus.Started, 0));
    }

    /// <summary>
    /// Adds the counters (named as in <see cref="LdapSyncTaskData.Counters"/>) to the task's JSON;
    /// total, when given, is stored as the number of items to process.
    /// </summary>
    public static void AddCounters(ITaskRepository taskRepository, long taskId, Dictionary<string, int> counters,
        int? total = null, ILogger logger = null)
    {
        if (counters == null || counters.Count == 0)
        {
            return;
        }

        Run(logger, taskId, () => taskRepository.AddCounters(taskId, counters, total));
    }

    /// <summary>
    /// Stores the current stage of the sync while the task is still running.
    /// </summary>
    public static void SetStage(ITaskRepository taskRepository, long taskId, LdapSyncStage stage, ILogger logger)
    {
        var patch = JsonSerializer.Serialize(new Dictionary<string, object> { ["stage"] = (int)stage });
        Run(logger, taskId, () => taskRepository.MergeJson(taskId, patch, onlyIfActive: true));
    }

    /// <summary>
    /// Stores the number of users found in the directory, from which the task's percent is counted.
    /// </summary>
    public static void Report(ITaskRepository taskRepository, long taskId, int? total = null, ILogger logger = null)
    {
        Run(logger, taskId, () => taskRepository.AddProgress(taskId, 0, 0, total));
    }

    /// <summary>
    /// Ends the task as failed, with the time it finished.
    /// </summary>
    public static void Fail(ITaskRepository taskRepository, long taskId, ILogger logger)
    {
        Run(logger, taskId, () =>
        {
            var patch = JsonSerializer.Serialize(new Dictionary<string, object> { ["finishedAt"] = DateTime.UtcNow });
            taskRepository.MergeJson(taskId, patch);
            var task = taskRepository.Get(taskId);
            taskRepository.SetStatus(taskId, UserTaskStatus.Error, task?.Percent ?? 0);
        });
    }

    private static void Run(ILogger logger, long taskId, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            logger?.LogError(e, "LDAP sync task {TaskId} progress was not saved. {ExMessage}", taskId, e.Message);
        }
    }
}
