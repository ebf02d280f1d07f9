using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Contracts;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

/// <summary>
/// Operations on <c>EmailTasksMap</c> — the send-sweep work queue.
/// </summary>
public interface IEmailTasksMapRepository
{
    /// <summary>
    /// Refreshes the per-mailbox counters of unsent items; returns how many map rows were inserted or changed and how many were removed.
    /// </summary>
    Task<(int Updated, int Deleted)> RefreshStatsAsync(int maxSmtpTryCount, int maxImapTryCount,
        ISessionContext ctx, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a count, as AssignAsync does.
    /// </summary>
    Task<int> SyncBindingsAsync(ISessionContext ctx, CancellationToken cancellationToken);

    Task<List<EmailTasksProcessLoad>> GetProcessLoadsAsync(ISessionContext ctx, CancellationToken cancellationToken);

    /// <summary>
    /// Loads unbound mailboxes.
    /// </summary>
    Task<List<EmailTasksMapItem>> GetUnboundAsync(int limit, ISessionContext ctx, CancellationToken cancellationToken);

    /// <summary>
    /// Binds the listed mailboxes to this node for the given lock duration.
    /// </summary>
    Task<int> AssignAsync(IReadOnlyCollection<EmailTasksMapItem> assignments, TimeSpan lockDuration,
        ISessionContext ctx, CancellationToken cancellationToken);

    /// <summary>
    /// Keyset page over the mailboxes bound to the given process.
    /// </summary>
    Task<List<EmailTasksMapItem>> GetBoundPageAsync(Guid processKey, EmailTasksMapItem after, int limit,
        ISessionContext ctx, CancellationToken cancellationToken);

    /// <summary>
    /// Ids of the mailbox's unsent items, bounded by the try limits and the given limit.
    /// </summary>
    Task<List<long>> GetUnsentItemIdsAsync(EmailTasksMapItem mailbox, (int SmtpTryCount, int ImapTryCount) tryLimits,
        int limit, ISessionContext ctx, CancellationToken cancellationToken);

    /// <summary>
    /// limit caps how many background tasks come back for one mailbox.
    /// </summary>
    Task<List<EmailBackgroundTask>> GetActiveBackgroundTasksAsync(long userEmailId, int limit, ISessionContext ctx, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a Task despite the missing Async suffix, so await it like the other members.
    /// </summary>
    Task UpdateBackgroundTask(EmailBackgroundTask backgroundTask, ISessionContext ctx, CancellationToken cancellationToken);
}
