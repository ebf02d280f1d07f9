/*
 * Base type for mailbox-processing tasks; subclasses override Load, ExecuteWorkItem, Suspend and
 * Complete, and each default here returns a completed task without changing state, so IsComplete
 * stays false unless a subclass sets it.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Services.Emails;
using Storage.Server.Dal.Emails;
using Storage.Server.Contracts.BackgroundTasks;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Задача обработки почтового ящика.
/// </summary>
public abstract class EmailTask
{
    public EmailTaskType Type { get; }
    /// <summary>
    /// Settable by subclasses; EmailSendTask passes 0 here for the customer-email slot instead of
    /// the mailbox id.
    /// </summary>
    public long UserEmailId { get; protected set; }
    public long? BackgroundTaskId { get; set; }
    public EmailBackgroundTask? BackgroundTask { get; set; }
    public Guid ProcessId { get; set; }

    protected EmailTask(EmailTaskType type, long userEmailId)
    {
        Type = type;
        UserEmailId = userEmailId;
    }

    public string Checkpoint { get; set; }
    /// <summary>
    /// Only subclasses can set this; EmailSendTask sets it when its queue of letters is empty.
    /// </summary>
    public bool IsComplete { get; protected set; }
    public string? Error { get; protected set; }

    public virtual Task Load() => Task.CompletedTask;
    public virtual Task ExecuteWorkItem(DateTime deadline) => Task.CompletedTask;
    public virtual Task Suspend() => Task.CompletedTask;
    public virtual Task Complete()
    {
        return Task.CompletedTask;
    }
}
