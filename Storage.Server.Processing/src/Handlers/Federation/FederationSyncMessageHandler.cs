/*
 * Runs a federation replication for one customer and records its state in a stored user task. The
 * task's JSON payload is read, reset and saved as Started, then updated through a progress
 * callback while the replication runs. When the replication returns, the status is chosen from its
 * synced, failed and busy counts. Any exception marks the task Failed, together with a shortened
 * error text. The last progress reported is kept so the final summary builds on it.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.Impl.Federation;
using Bsa.Msa.Common.Services.MessageHandling;

namespace Storage.Server.Processing.Handlers.Federation;

public sealed class FederationSyncMessageHandler : IMessageHandler<FederationSyncMessage>
{
    /// <summary>
    /// Upper bound on the error text stored in the task payload.
    /// </summary>
    private const int MaxErrorDetailLength = 500;

    /// <summary>
    /// Nulls are left out of the stored JSON, so fields reset to null such as FinishedAt and
    /// Progress are omitted rather than written.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    private readonly FederationReplicationService _replication;
    private readonly ITaskRepository _taskRepository;
    private readonly ILogger<FederationSyncMessageHandler> _logger;

    public FederationSyncMessageHandler(
        FederationReplicationService replication,
        ITaskRepository taskRepository,
        ILogger<FederationSyncMessageHandler> logger)
    {
        _replication = replication;
        _taskRepository = taskRepository;
        _logger = logger;
    }

    public void Handle(FederationSyncMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // A task id with no stored task ends the call without running the sync.
        var task = _taskRepository.Get(message.TaskId);
        if (task == null)
        {
            return;
        }

        // Earlier payload fields are kept when the stored JSON reads back; blank or malformed JSON
        // starts a fresh object.
        var data = ReadData(task.Json) ?? new FederationSyncTaskData();
        data.CustomerId = message.CustomerId;
        data.Full = message.Full;
        data.StartedAt = DateTime.UtcNow;
        data.FinishedAt = null;
        data.Progress = null;

        FederationSyncProgress lastProgress = null;
        try
        {
            // The task is saved as Started at 0% before replication begins, so readers see the run
            // right away.
            task.Status = UserTaskStatus.Started;
            task.Percent = 0;
            task.Message = null;
            task.Json = Serialize(data);
            _taskRepository.Save(task);

            // Re-reads the task on every report so it saves the latest stored copy, and silently
            // skips if the task is gone; lastProgress is set even then.
            void OnProgress(FederationSyncProgress state)
            {
                lastProgress = state;
                var current = _taskRepository.Get(message.TaskId);
                if (current == null)
                {
                    return;
                }

                data.Progress = state;
                current.Status = UserTaskStatus.Started;
                current.Percent = state.Percent;
                current.Json = Serialize(data);
                _taskRepository.Save(current);
                return;
            }

            // The asynchronous sync is waited on synchronously, with the task id passed through.
            var result = _replication.SyncCustomerAsync(
                message.CustomerId,
                message.Full,
                OnProgress,
                CancellationToken.None,
                message.TaskId).GetAwaiter().GetResult();

            // Re-read because progress saves went to other instances; falls back to the local one
            // if the task has disappeared.
            task = _taskRepository.Get(message.TaskId) ?? task;
            // Completed when nothing failed or was busy, Finished when some servers synced despite
            // problems, otherwise Failed; for example 3 synced and 1 failed gives Finished, 0
            // synced and 2 busy gives Failed, and all zeros gives Completed.
            var notCompleted = result.Failed + result.Busy;
            task.Status = notCompleted == 0
                ? UserTaskStatus.Completed
                : result.Synced > 0
                    ? UserTaskStatus.Finished
                    : UserTaskStatus.Failed;
            task.Percent = 100;
            task.Message = null;
            // Builds the summary on the last reported progress so its remaining fields carry into
            // the final payload.
            data.Progress = Complete(lastProgress, result);
            data.FinishedAt = DateTime.UtcNow;
            task.Json = Serialize(data);
            _taskRepository.Save(task);
            return;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Federation sync task {TaskId} failed", message.TaskId);
            // Percent is left at whatever the stored task holds; only status, message and payload
            // change.
            task = _taskRepository.Get(message.TaskId) ?? task;
            task.Status = UserTaskStatus.Failed;
            task.Message = null;
            data.Progress = Fail(lastProgress, e);
            data.FinishedAt = DateTime.UtcNow;
            task.Json = Serialize(data);
            _taskRepository.Save(task);
            return;
        }
    }

    /// <summary>
    /// Turns the last progress, or a new one, into the completed stage at 100% with the server
    /// counts attached.
    /// </summary>
    private static FederationSyncProgress Complete(
        FederationSyncProgress last,
        (int Synced, int Failed, int Busy, int Total) result)
    {
        var progress = last ?? new FederationSyncProgress();
        progress.ClearCurrent();
        progress.Stage = "completed";
        progress.Percent = 100;
        progress.Servers = new FederationSyncServersResult
        {
            Synced = result.Synced,
            Failed = result.Failed,
            Busy = result.Busy,
            Total = result.Total
        };
        return progress;
    }

    /// <summary>
    /// Marks the stage as failed without touching Percent, so the last reported percentage stays
    /// visible.
    /// </summary>
    private static FederationSyncProgress Fail(FederationSyncProgress last, Exception e)
    {
        var progress = last ?? new FederationSyncProgress();
        progress.ClearCurrent();
        progress.Stage = "failed";
        var detail = e.Message ?? string.Empty;
        // An 800-character message keeps only its first 500 characters; shorter ones are stored
        // whole.
        progress.ErrorDetail = detail.Length > MaxErrorDetailLength
            ? detail.Substring(0, MaxErrorDetailLength)
            : detail;
        return progress;
    }

    private static string Serialize(FederationSyncTaskData data)
    {
        return JsonConvert.SerializeObject(data, JsonSettings);
    }

    /// <summary>
    /// Returns null for blank text or JSON that fails to parse, letting the caller fall back to a
    /// new payload.
    /// </summary>
    private static FederationSyncTaskData ReadData(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<FederationSyncTaskData>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
