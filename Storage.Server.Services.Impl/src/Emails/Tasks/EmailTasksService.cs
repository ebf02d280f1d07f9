/*
 * Schedules per-mailbox email work within one process. Fetch and folder-sync requests, send-item
 * batches and folder background-task requests arrive on caller threads and go into concurrent
 * queues. A single fill loop drains those queues, takes the mailbox ownership lock and hands the
 * mailbox's EmailTasksSlot to a shared EmailTasksScheduler, which feeds a fixed set of
 * EmailTaskWorker loops with urgent or regular work. Between requests, the same loop walks the DB
 * map through EmailTasksMapCursor and fills idle slots with unsent items and active background
 * tasks. Requests can be queued before StartAsync, but only StartAsync launches the loops that
 * process them, and StopAsync cancels those loops and waits for them to finish.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Locks.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Files;
using Storage.Server.Services.Locks;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Runs mailbox work: inbox fetches, folder syncs, sending and folder background tasks.
/// Requests arrive over RabbitMQ and from the DB map; the service keeps a set of mailbox
/// slots, each with urgent, regular and heavy work. Mailbox locks make sure the tasks of
/// one mailbox run in one process only.
/// </summary>
public sealed class EmailTasksService : IDisposable, IEmailTasksService
{
    /// <summary>Pause between fill retries when worker queues are full.</summary>
    private static readonly TimeSpan QueueFullDelay = TimeSpan.FromSeconds(1);

    /// <summary>Pause before the next fill step after an unexpected error.</summary>
    private static readonly TimeSpan ErrorDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Minimal wait before re-checking a deferred request: prevents an endless loop
    /// when the rate limit keeps the work disallowed right after the check.
    /// </summary>
    private static readonly TimeSpan MinDeferDelay = TimeSpan.FromSeconds(1);

    private readonly ILogger _logger;
    private readonly ISystemClock _clock;
    private readonly ISessionProvider _sessionProvider;
    private readonly IEmailTasksMapRepository _mapRepository;
    private readonly ILockService _lockService;
    private readonly IProcessRegistryService _processRegistry;
    /// <summary>
    /// Runs a coordination pass when the process registry raises Coordination; it is used only from
    /// RunCoordinationAsync.
    /// </summary>
    private readonly EmailTasksCoordinator _coordinator;
    private readonly EmailTasksOptions _options;
    /// <summary>
    /// Shared by the fill loop and every worker: the fill loop pushes slots into its urgent and
    /// regular queues, and it caps how many slots may carry heavy work at once through
    /// MaxHeavyWorkers.
    /// </summary>
    private readonly EmailTasksScheduler _scheduler;
    /// <summary>
    /// Pages through the tasks map for this process; a null result from NextAsync marks the end of
    /// a map round.
    /// </summary>
    private readonly EmailTasksMapCursor _cursor;
    /// <summary>
    /// One worker per configured WorkerCount, all built in the constructor and started in
    /// StartAsync; the array is empty when WorkerCount is zero.
    /// </summary>
    private readonly EmailTaskWorker[] _workers;
    /// <summary>
    /// Checked for null before any send items are loaded or grouped, so a missing dependency turns
    /// the send path off.
    /// </summary>
    private readonly EmailSendingDependencies _sending;
    private readonly EmailSessionPool _emailSessionPool;
    private readonly IEmailFetchService _emailFetchService;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly IEmailAttachmentRepository _emailAttachmentRepository;
    private readonly IFileService _fileService;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
    /// <summary>
    /// Holds the worker loops and the fill loop started in StartAsync, so StopAsync can await them
    /// all.
    /// </summary>
    private readonly List<Task> _backgroundTasks = [];
    /// <summary>
    /// Upper bound on regular slots queued in the scheduler; when it is reached, the fill loop
    /// stops reading the map and only serves requests.
    /// </summary>
    private readonly int _regularCapacity;
    /// <summary>
    /// Null before StartAsync and after StopAsync; OnCoordination and StopAsync read it to tell
    /// whether the service is running.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Zero or one, switched with Interlocked, so that at most one coordination pass started by
    /// OnCoordination runs at a time.
    /// </summary>
    private int _coordinating;

    /// <summary>
    /// One slot per mailbox, keyed with one side zero: (UserEmailId, 0) for a user mailbox and (0,
    /// CustomerId) for a customer mailbox, so both kinds share one dictionary without clashing.
    /// </summary>
    private readonly ConcurrentDictionary<(long UserEmailId, long CustomerId), EmailTasksSlot> _mailboxSlots = new();
    /// <summary>
    /// Written by RabbitMQ handler threads in RequestMailboxWork and read only by the fill loop,
    /// which is why it is a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<(long UserEmailId, bool SyncFolders)> _mailboxRequests = new();
    /// <summary>
    /// A plain dictionary, because it is read and written only by fill-loop code
    /// (ProcessMailboxRequestsAsync, PassRateLimitAsync, EnqueueDueDeferredRequests and
    /// UntilDeferredDue); the value is the UTC time when the request is retried.
    /// </summary>
    private readonly Dictionary<(long UserEmailId, bool SyncFolders), DateTime> _deferredRequests = new();
    /// <summary>
    /// Each entry is one caller's id batch; the fill loop merges up to SendRequestsBatch entries
    /// per step.
    /// </summary>
    private readonly ConcurrentQueue<IReadOnlyCollection<long>> _sendRequests = new();

    /// <summary>Folder background task requests by mailbox.</summary>
    private readonly ConcurrentQueue<long> _backgroundTaskRequests = new();

    /// <summary>
    /// Passed to both the declare and the acquire calls of the mailbox lock.
    /// </summary>
    private const string LockDescription = "Email tasks";

    /// <summary>Maximal number of send requests merged in one fill step.</summary>
    private const int SendRequestsBatch = 32;

    /// <summary>LockService aspect of a mailbox fetch rate limit.</summary>
    public const string FetchInboxAspect = "fetch-inbox";

    /// <summary>
    /// Only stores dependencies and builds the scheduler, cursor and workers; nothing runs until
    /// StartAsync.
    /// </summary>
    public EmailTasksService(
        Microsoft.Extensions.Logging.ILogger<EmailTasksService> logger,
        ISystemClock clock,
        ISessionProvider sessionProvider,
        IEmailTasksMapRepository mapRepository,
        ILockService lockService,
        IProcessRegistryService processRegistry,
        EmailTasksCoordinator coordinator,
        EmailTasksOptions options,
        EmailSendingDependencies sendingDependencies,
        IEmailFetchService emailFetchService,
        EmailSessionPool emailSessionPool,
        IEmailMessageRepository emailMessageRepository,
        IEmailAttachmentRepository emailAttachmentRepository,
        IFileService fileService,
        IUserEmailRepository userEmailRepository,
        IEmailFolderRepository emailFolderRepository,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        _logger = logger;
        _clock = clock;
        _sending = sendingDependencies;
        _emailFetchService = emailFetchService;
        _sessionProvider = sessionProvider;
        _mapRepository = mapRepository;
        _lockService = lockService;
        _processRegistry = processRegistry;
        _coordinator = coordinator;
        _options = options;
        // The scheduler is created here and not injected, so each service instance owns one and
        // disposes it in Dispose.
        _scheduler = new EmailTasksScheduler(_options.MaxHeavyWorkers);
        _cursor = new EmailTasksMapCursor(mapRepository, sessionProvider, _options.MailboxPageSize);
        // Regular capacity is twice the worker count with a floor of one: 4 workers give 8 queued
        // regular slots, and 0 workers still give 1.
        _regularCapacity = Math.Max(1, _options.WorkerCount * 2);
        _emailSessionPool = emailSessionPool;
        _emailMessageRepository = emailMessageRepository;
        _emailAttachmentRepository = emailAttachmentRepository;
        _fileService = fileService;
        _userEmailRepository = userEmailRepository;
        _emailFolderRepository = emailFolderRepository;
        _loggerFactory = loggerFactory;
        // Every worker receives the same scheduler, options and repositories, plus its own
        // EmailTaskDependencies bundle; the id is the worker's index, from 0 to WorkerCount minus
        // one.
        _workers = Enumerable.Range(0, _options.WorkerCount)
            .Select(id => new EmailTaskWorker(id, _scheduler, _options, clock, logger,
                _emailFetchService, _emailSessionPool, sessionProvider,
                _emailMessageRepository, _emailAttachmentRepository, _fileService,
                _userEmailRepository, _emailFolderRepository, _loggerFactory,
                new EmailTaskDependencies(emailFetchService, lockService, _options, logger,
                    _mapRepository, sendingDependencies)))
            .ToArray();
    }

    /// <inheritdoc />
    public void RequestFetchInbox(long userEmailId) => RequestMailboxWork(userEmailId, syncFolders: false);

    /// <inheritdoc />
    public void RequestSyncFolders(long userEmailId) => RequestMailboxWork(userEmailId, syncFolders: true);

    /// <inheritdoc />
    public void EnqueueSendItems(IReadOnlyCollection<long> sendItemIds)
    {
        // An empty or null batch returns before the enabled check, so nothing is logged for it.
        if (sendItemIds == null || sendItemIds.Count == 0) return;

        // Sending is disabled by config: the items are ignored.
        if (!_options.SendingEnabled)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
                _logger.LogWarning("RabbitMQ send items [{SendItemIds}] ignored by executor: EmailTasksService:SendingEnabled is false",
                    string.Join(",", sendItemIds));
            return;
        }

        // ToList copies the ids at enqueue time, so later changes to the caller's collection do
        // not reach the fill loop.
        _sendRequests.Enqueue(sendItemIds.ToList());
        // Wakes the fill loop if it is waiting, so the send batch is handled now and not after the
        // current sleep.
        _scheduler.Wake();
        if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
            _logger.LogInformation("RabbitMQ send items [{SendItemIds}] queued for executor",
                string.Join(",", sendItemIds));
    }

    /// <inheritdoc />
    public void EnqueueCleanupFolderTask(long backgroundTaskId, EmailFolderCleanupTaskInfo info)
    {
        // A null info drops the request silently, with no log line.
        if (info == null) return;
        EnqueueBackgroundTask(backgroundTaskId, info.UserEmailId, "folder cleanup");
    }

    /// <inheritdoc />
    public void EnqueueDeleteFolderTask(long backgroundTaskId, EmailFolderDeleteTaskInfo info)
    {
        if (info == null) return;
        EnqueueBackgroundTask(backgroundTaskId, info.UserEmailId, "folder delete");
    }

    private void EnqueueBackgroundTask(long backgroundTaskId, long userEmailId, string kind)
    {
        // The queue holds only the mailbox id; the task id and kind are used just for the log, and
        // the fill loop later reloads every active task of that mailbox from the DB.
        if (userEmailId <= 0) return; // customer slots carry no folder background tasks

        // Several requests for one mailbox can sit in the queue;
        // ProcessBackgroundTaskRequestsAsync handles each mailbox once per drain.
        _backgroundTaskRequests.Enqueue(userEmailId);
        _scheduler.Wake();
        if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
            _logger.LogInformation(
                "Background task {TaskId} ({TaskKind}) for mailbox {UserEmailId} queued for executor",
                backgroundTaskId, kind, userEmailId);
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linked to the host token, so cancelling either the host token or the source in StopAsync
        // stops the workers and the fill loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        foreach (var worker in _workers)
        {
            // Each worker runs on the thread pool until the token is cancelled.
            _backgroundTasks.Add(Task.Run(() => worker.ExecuteAsync(_cts.Token), _cts.Token));
        }

        // The fill loop is the only consumer of the request queues and of _deferredRequests.
        _backgroundTasks.Add(Task.Run(() => RunFillLoopAsync(_cts.Token), _cts.Token));
        // Subscribed after the loops start, so a coordination event cannot arrive before _cts
        // exists.
        _processRegistry.Coordination += OnCoordination;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping twice, or stopping before a start, does nothing, because _cts is null in both
        // cases.
        if (_cts == null) return;

        // Unsubscribing before the cancel stops new coordination passes from starting during
        // shutdown.
        _processRegistry.Coordination -= OnCoordination;
        _cts.Cancel();
        try
        {
            // WhenAll rethrows a fault from the worker or fill-loop tasks; only
            // OperationCanceledException is swallowed, and other exceptions leave StopAsync after
            // the finally block.
            await Task.WhenAll(_backgroundTasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected when stopping.
        }
        finally
        {
            // Reset to null so that OnCoordination and a second StopAsync see the service as
            // stopped.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Blocks the calling thread until the loops end; the scheduler is disposed only
        // afterwards, because the workers use it until then.
        StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        _scheduler.Dispose();
    }

    /// <summary>
    /// A coordination run is requested: the service must re-take its tasks right away
    /// instead of waiting for the DB-scan interval. Runs on a thread that must not
    /// block, so the coordination is offloaded to the thread pool; re-entrant requests
    /// are ignored while one is in progress (the periodic call will pick up the rest).
    /// </summary>
    private void OnCoordination()
    {
        // Reads _cts once into a local, so a concurrent StopAsync that sets the field to null
        // cannot break the checks below.
        var cts = _cts;
        if (cts == null || cts.IsCancellationRequested)
        {
            return;
        }

        // Exchange returns the previous value: 1 means a pass is already running, so this request
        // is dropped, while 0 means this call now owns the flag.
        if (Interlocked.Exchange(ref _coordinating, 1) == 1)
        {
            return;
        }

        var stopToken = cts.Token;
        // The task is not awaited; RunCoordinationAsync catches its own exceptions and clears the
        // flag.
        Task.Run(() => RunCoordinationAsync(stopToken), stopToken);
    }

    private async Task RunCoordinationAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation during shutdown is ignored; any other failure is logged and the next
            // coordination request can try again.
            await _coordinator.CoordinateAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Service is stopping.
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Error))
                _logger.LogError(ex, "EmailTasksService coordination failed");
        }
        finally
        {
            // Cleared in finally, so a failed or cancelled pass does not block later coordination
            // requests.
            Interlocked.Exchange(ref _coordinating, 0);
        }
    }

    /// <summary>
    /// Main loop: claims mailboxes over the map, keeps slots filled with idle ones,
    /// promotes slots with live requests and feeds queues into worker executors.
    /// </summary>
    private async Task RunFillLoopAsync(CancellationToken ct)
    {
        // Tracks whether any map row in the current round queued a slot; it picks the pause length
        // after the round ends.
        var roundHasWork = false;
        // MinValue makes the first iteration start a map round at once.
        var nextRoundAt = DateTime.MinValue;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Live requests go first on each iteration, so they are served even while the
                // regular queue is full or the loop is waiting between map rounds.
                await ProcessMailboxRequestsAsync(ct).ConfigureAwait(false);
                await ProcessSendRequestsAsync(ct).ConfigureAwait(false);
                await ProcessBackgroundTaskRequestsAsync(ct).ConfigureAwait(false);

                // With regular work at capacity, the loop sleeps until a wake, the queue-full
                // delay or the nearest deferred due time, then serves requests again without
                // reading the map.
                if (_scheduler.RegularCount >= _regularCapacity)
                {
                    await _scheduler.WaitForWakeAsync(UntilDeferredDue(QueueFullDelay), ct).ConfigureAwait(false);
                    continue;
                }

                // Time left until the next map round; while it is positive, the loop only sleeps
                // and serves requests.
                var untilRound = nextRoundAt - _clock.UtcNow.UtcDateTime;
                if (untilRound > TimeSpan.Zero)
                {
                    await _scheduler.WaitForWakeAsync(UntilDeferredDue(untilRound), ct).ConfigureAwait(false);
                    continue;
                }

                // The cursor yields this process's next map row, or null when the round is
                // finished.
                var mailbox = await _cursor.NextAsync(_processRegistry.ProcessId, ct).ConfigureAwait(false);
                if (mailbox == null)
                {
                    // Map round finished: drop idle slots before the next round.
                    if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
                        _logger.LogDebug(
                            "Fill loop: map round finished for process {ProcessId}, hasWork={HasWork}, slots={SlotCount}, regular={RegularCount}",
                            _processRegistry.ProcessId, roundHasWork, _mailboxSlots.Count, _scheduler.RegularCount);
                    // Idle slots are dropped only at round ends, so slots created by requests or
                    // rows during the round live until then.
                    RemoveIdleSlots();
                    // A round that queued work repeats after MapRoundMinIntervalSeconds and an
                    // empty round after DbScanIntervalSeconds, each at least one second; for
                    // example, a MapRoundMinIntervalSeconds of 0 with roundHasWork true still
                    // waits 1 s.
                    var period = roundHasWork
                        ? TimeSpan.FromSeconds(Math.Max(1, _options.MapRoundMinIntervalSeconds))
                        : TimeSpan.FromSeconds(Math.Max(1, _options.DbScanIntervalSeconds));
                    nextRoundAt = _clock.UtcNow.UtcDateTime + period;
                    roundHasWork = false;
                    continue;
                }

                // A true result means this row queued a regular slot, so the next round uses the
                // shorter interval.
                if (await FillSlotAsync(mailbox, ct).ConfigureAwait(false))
                    roundHasWork = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the loop's own token ends the loop; an
                // OperationCanceledException from any other source falls to the general handler
                // below.
                break;
            }
            catch (Exception ex)
            {
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Error))
                    _logger.LogError(ex, "EmailTasksService fill loop failed");
                // The error pause uses the loop token, so a stop during it throws out of the loop,
                // since this delay is outside the try.
                await Task.Delay(ErrorDelay, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Fills an idle slot from a map row; a busy slot skips the row and the next round retries.
    /// Returns true when the slot was queued.
    /// </summary>
    private async Task<bool> FillSlotAsync(EmailTasksMapItem mailbox, CancellationToken ct)
    {
        // Creates the slot on first sight of the mailbox; a slot that is skipped below stays in
        // the dictionary until the next RemoveIdleSlots.
        var slot = GetSlot(mailbox.UserEmailId, mailbox.CustomerId);
        // A busy slot already belongs to a worker or a queue; its pending map work is picked up in
        // a later round.
        if (!slot.IsIdle)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
                _logger.LogDebug("Fill loop: mailbox {SlotType}/{MailboxId} skipped: slot is busy ({SlotState})",
                    slot.Type, slot.MailboxId, slot.Describe());
            return false;
        }

        // Rows with no active tasks are skipped when sending cannot be loaded for the slot, so the
        // lock is not taken for nothing; rows with unsent items still need sending to be enabled
        // and not paused.
        if (mailbox.ActiveTaskCount <= 0 && !CanLoadSendItems(slot))
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
                _logger.LogDebug(
                    "Fill loop: mailbox {SlotType}/{MailboxId} skipped: no executor work (unsent={Unsent}, tasks={Tasks}, sendingEnabled={SendingEnabled}, sendingPaused={SendingPaused})",
                    slot.Type, slot.MailboxId, mailbox.UnsentCount, mailbox.ActiveTaskCount,
                    _options.SendingEnabled, slot.IsSendingPaused(_clock.UtcNow.UtcDateTime));
            return false;
        }

        // The lock is acquired before the DB load, so tasks are read only for a mailbox this
        // process owns.
        var lockHandle = await TryAcquireAsync(slot, ct).ConfigureAwait(false);
        if (lockHandle == null)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation(
                    "Fill loop: mailbox {SlotType}/{MailboxId} skipped: lock is not available (unsent={Unsent}, tasks={Tasks})",
                    slot.Type, slot.MailboxId, mailbox.UnsentCount, mailbox.ActiveTaskCount);
            return false;
        }

        // EnqueueAsync takes over the handle and releases it on every path that does not queue the
        // slot.
        return await EnqueueAsync(slot, lockHandle, ct).ConfigureAwait(false);
    }

    private async Task ProcessMailboxRequestsAsync(CancellationToken ct)
    {
        // Deferred requests that are due rejoin the queue first, so they go through the same
        // rate-limit and lock steps as new ones.
        EnqueueDueDeferredRequests();

        while (_mailboxRequests.TryDequeue(out var request))
        {
            var userEmailId = request.UserEmailId;
            // RabbitMQ requests carry only a user mailbox id, so they address the (UserEmailId, 0)
            // slot.
            var slot = GetSlot(userEmailId, 0);

            // A request of a kind already pending on the slot skips the rate limit and only goes
            // through the promote-or-acquire steps below.
            if (request.SyncFolders)
            {
                if (!slot.HasSyncFoldersRequest)
                {
                    // A request held back by the rate limit, whether newly or already deferred, is
                    // skipped here; a newly deferred one is stored in _deferredRequests and
                    // requeued by EnqueueDueDeferredRequests once its time comes.
                    if (!await PassRateLimitAsync(request, "sync-folders",
                        TimeSpan.FromSeconds(Math.Max(1, _options.SyncFoldersMinIntervalSeconds)), ct).ConfigureAwait(false))
                        continue;
                    slot.RequestSyncFolders();
                }
            }
            else if (!slot.HasFetchInboxRequest)
            {
                if (!await PassRateLimitAsync(request, FetchInboxAspect,
                    TimeSpan.FromSeconds(Math.Max(1, _options.FetchMinIntervalSeconds)), ct).ConfigureAwait(false))
                    continue;
                slot.RequestFetchInbox();
            }

            // A slot that is queued or running picks up the new flag where it stands; if
            // TryPromoteToUrgent reports true, the slot is also pushed to the urgent queue.
            if (!slot.IsIdle)
            {
                var promoted = slot.TryPromoteToUrgent();
                if (promoted) _scheduler.EnqueueUrgent(slot);
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                    _logger.LogInformation("Request for mailbox {UserEmailId} (syncFolders={SyncFolders}) attached to busy slot, promoted to urgent={Promoted} ({SlotState})",
                        userEmailId, request.SyncFolders, promoted, slot.Describe());
                continue;
            }

            // The declare in RequestMailboxWork only checked availability; this acquire takes the
            // ownership lock that the worker holds while it works.
            var lockHandle = await TryAcquireAsync(slot, ct).ConfigureAwait(false);
            if (lockHandle == null)
            {
                // Without the lock, both request flags are taken off the slot, so an idle slot
                // carries no stale request into RemoveSlotIfIdle or a later fill.
                slot.TakeFetchInbox();
                slot.TakeSyncFolders();
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                    _logger.LogInformation("Request for mailbox {UserEmailId} dropped on acquire: mailbox lock is not available (held by another process or not our turn)",
                        userEmailId);
                continue;
            }

            // Live requests never start heavy work; they are queued as urgent, ahead of the
            // map-filled regular slots.
            if (slot.TryEnqueue(lockHandle, allowHeavy: false))
            {
                _scheduler.EnqueueUrgent(slot);
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                    _logger.LogInformation("Request for mailbox {UserEmailId} (syncFolders={SyncFolders}): slot queued as urgent ({SlotState})",
                        userEmailId, request.SyncFolders, slot.Describe());
            }
            else
            {
                // A slot that refuses the lock hands it back right away, so the mailbox is not
                // held with no work queued.
                lockHandle.Release();
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
                    _logger.LogWarning("Request for mailbox {UserEmailId} (syncFolders={SyncFolders}): slot was not queued ({SlotState})",
                        userEmailId, request.SyncFolders, slot.Describe());
            }
        }
    }

    private async Task ProcessBackgroundTaskRequestsAsync(CancellationToken ct)
    {
        // Collapses repeated requests for one mailbox in this drain into a single load; for
        // example, three queued requests for mailbox 5 cause one DB read.
        var handled = new HashSet<long>();
        while (_backgroundTaskRequests.TryDequeue(out var userEmailId))
        {
            if (!handled.Add(userEmailId))
            {
                continue;
            }

            // Background tasks belong to user mailboxes only; EnqueueBackgroundTask has already
            // dropped ids of zero or less.
            var slot = GetSlot(userEmailId, 0);

            // Live slot: tasks are attached to its internal queue.
            if (!slot.IsIdle)
            {
                // A busy slot keeps its lock and gets the mailbox's current active tasks appended
                // through AddBackgroundTasks, up to MailboxTasksLimit.
                using var ctx = _sessionProvider.Get();
                var tasks = await _mapRepository.GetActiveBackgroundTasksAsync(
                    userEmailId, _options.MailboxTasksLimit, ctx, ct).ConfigureAwait(false);
                slot.AddBackgroundTasks(tasks);
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                    _logger.LogInformation("Background tasks request for mailbox {UserEmailId}: {Count} tasks added to busy slot ({SlotState})",
                        userEmailId, tasks.Count, slot.Describe());
                continue;
            }

            // An idle slot needs the lock first; EnqueueAsync then loads both unsent items and
            // background tasks.
            var lockHandle = await TryAcquireAsync(slot, ct).ConfigureAwait(false);
            if (lockHandle == null)
            {
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                    _logger.LogInformation("Background tasks request for mailbox {UserEmailId} skipped: mailbox lock is not available (held by another process or not our turn)",
                        userEmailId);
                // The slot was created by GetSlot for this request; it is removed at once if
                // nothing else keeps it.
                RemoveSlotIfIdle(slot);
                continue;
            }

            // Idle slot with a fresh lock: the full load picks up the background tasks.
            await EnqueueAsync(slot, lockHandle, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fills a slot with work decided by the DB: unsent items go through the send path,
    /// background tasks are attached to the internal queue. Takes ownership of the lock.
    /// </summary>
    private async Task<bool> EnqueueAsync(EmailTasksSlot slot, LockHandle lockHandle, CancellationToken ct)
    {
        // Any exception from the DB load releases the lock before being rethrown, so a failed load
        // does not leave the mailbox locked by this process.
        try
        {
            await LoadTasksAsync(slot, ct).ConfigureAwait(false);
        }
        catch
        {
            lockHandle.Release();
            throw;
        }

        // Heavy work is allowed only while the scheduler has a free heavy place and the slot's
        // heavy pause has passed.
        var heavy = _scheduler.CanStartHeavy && !slot.IsHeavyPaused(_clock.UtcNow.UtcDateTime);
        // When the slot has nothing it may run now, the lock is released; the slot is removed only
        // if it holds no urgent or heavy work either.
        if (!slot.TryEnqueue(lockHandle, heavy))
        {
            lockHandle.Release();
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
                _logger.LogDebug("Fill loop: mailbox {SlotType}/{MailboxId} not queued: nothing to do now (canStartHeavy={CanStartHeavy}, {SlotState})",
                    slot.Type, slot.MailboxId, _scheduler.CanStartHeavy, slot.Describe());
            if (!slot.HasUrgentWork && !slot.HasHeavyWork)
                RemoveSlotIfIdle(slot);
            return false;
        }

        // Map and background-task fills go to the regular queue, which counts toward
        // _regularCapacity.
        _scheduler.EnqueueRegular(slot);
        if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
            _logger.LogInformation("Fill loop: mailbox {SlotType}/{MailboxId} queued as regular ({SlotState})",
                slot.Type, slot.MailboxId, slot.Describe());
        return true;
    }

    private async Task LoadTasksAsync(EmailTasksSlot slot, CancellationToken ct)
    {
        // Builds a map item from the slot's own ids, since the unsent-items query takes a map
        // item.
        var mailbox = new EmailTasksMapItem { UserEmailId = slot.UserEmailId, CustomerId = slot.CustomerId };
        using var ctx = _sessionProvider.Get();

        // The send check is repeated here because the slot may have been paused after the map row
        // was read.
        if (CanLoadSendItems(slot))
        {
            var unsent = await _mapRepository.GetUnsentItemIdsAsync(
                mailbox,
                (_options.MaxSmtpTryCount, _options.MaxImapTryCount),
                _options.MailboxTasksLimit,
                ctx,
                ct).ConfigureAwait(false);
            // The returned count is only logged; it shows how many of the loaded ids were new for
            // the slot.
            var attached = slot.AddSendItems(unsent);
            if (unsent.Count > 0 && _logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation("Mailbox {SlotType}/{MailboxId}: loaded {Count} unsent items from DB [{SendItemIds}], new for slot {Added}",
                    slot.Type, slot.MailboxId, unsent.Count, string.Join(",", unsent), attached);
        }

        // Folder tasks live on mailbox slots only: customer slots have no UserEmailId.
        if (slot.UserEmailId <= 0)
        {
            return;
        }

        // Runs in the same session as the unsent query and is capped by MailboxTasksLimit.
        var tasks = await _mapRepository.GetActiveBackgroundTasksAsync(
            slot.UserEmailId, _options.MailboxTasksLimit, ctx, ct).ConfigureAwait(false);
        slot.AddBackgroundTasks(tasks);
        if (tasks.Count > 0 && _logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
            _logger.LogInformation("Mailbox {UserEmailId}: loaded {Count} active background tasks [{TaskIds}]",
                slot.UserEmailId, tasks.Count, string.Join(",", tasks.Select(x => $"{x.Id}:{x.Type}:{x.Status}")));
    }

    /// <summary>True when sending is enabled and not paused for the slot.</summary>
    private bool CanLoadSendItems(EmailTasksSlot slot) =>
        _options.SendingEnabled && _sending != null &&
        !slot.IsSendingPaused(_clock.UtcNow.UtcDateTime);

    /// <summary>
    /// Sends a batch of DB items: loads them by id, groups by mailbox and pushes every
    /// group urgently to its owner.
    /// </summary>
    private async Task ProcessSendRequestsAsync(CancellationToken ct)
    {
        // A set, so ids repeated across several RabbitMQ batches are loaded and sent once.
        var ids = new HashSet<long>();
        // At most SendRequestsBatch queued batches per fill step; the rest stays queued for the
        // next iteration, so mailbox and background requests are not held back by a long send
        // queue.
        for (var batch = 0; batch < SendRequestsBatch && _sendRequests.TryDequeue(out var sendItemIds); batch++)
        {
            ids.UnionWith(sendItemIds);
        }

        // The queued batches are already dequeued, so with a null _sending they are dropped.
        if (ids.Count == 0 || _sending == null)
        {
            return;
        }

        IReadOnlyList<EmailMessageSendItem> items;
        using (var ctx = _sessionProvider.Get())
        {
            // GetUnsent returns only items still unsent in the DB, so ids that were sent meanwhile
            // drop out here.
            items = _sending.Loader.GetUnsent(ids, ctx);
        }

        if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
            _logger.LogInformation(
                "Send requests: {Requested} items requested, {Unsent} still unsent in DB: [{Mailboxes}]",
                ids.Count, items.Count,
                string.Join("; ", items.GroupBy(MailboxKey)
                    .Select(g => $"user={g.Key.UserEmailId}/customer={g.Key.CustomerId}: {string.Join(",", g.Select(x => x.Id))}")));

        // Items without a mailbox are skipped.
        foreach (var group in items.GroupBy(MailboxKey).Where(g => g.Key.UserEmailId > 0 || g.Key.CustomerId > 0))
        {
            // Each group goes to its own slot; a failure in one group's lock call propagates to
            // the fill loop and leaves the remaining groups of this batch unhandled.
            await EnqueueUrgentSendAsync(group.Key, group.Select(x => x.Id), ct).ConfigureAwait(false);
        }
    }

    private async Task EnqueueUrgentSendAsync((long UserEmailId, long CustomerId) mailbox,
        IEnumerable<long> sendItemIds, CancellationToken ct)
    {
        // The key comes from MailboxKey, so one side is zero and the matching slot type is
        // created.
        var slot = GetSlot(mailbox.UserEmailId, mailbox.CustomerId);
        // Items for a paused slot are not attached; the map round reloads them from the DB once
        // the pause has passed.
        if (slot.IsSendingPaused(_clock.UtcNow.UtcDateTime))
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation(
                    "Send items for mailbox {Type}/{MailboxId} deferred: sending is paused ({SlotState})",
                    slot.Type, slot.MailboxId, slot.Describe());
            return;
        }

        // Items are attached before the busy check, so a running slot can take them without a new
        // lock.
        slot.AddSendItems(sendItemIds);

        // A busy slot keeps its current lock; TryPromoteToUrgent decides whether it also goes to
        // the urgent queue.
        if (!slot.IsIdle)
        {
            var promoted = slot.TryPromoteToUrgent();
            if (promoted) _scheduler.EnqueueUrgent(slot);
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation("Send items for mailbox {Type}/{MailboxId} attached to busy slot, promoted to urgent={Promoted} ({SlotState})",
                    slot.Type, slot.MailboxId, promoted, slot.Describe());
            return;
        }

        var lockHandle = await TryAcquireAsync(slot, ct).ConfigureAwait(false);
        if (lockHandle == null)
        {
            // Without the lock, the attached items are taken back off the idle slot so they are
            // not sent by a process that does not own the mailbox.
            slot.DropSendItems();
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation("Send items for mailbox {Type}/{MailboxId} dropped: mailbox lock is not available (held by another process or not our turn)",
                    slot.Type, slot.MailboxId);
            return;
        }

        // Slot was idle: the send items are queued as urgent work.
        if (slot.TryEnqueue(lockHandle, allowHeavy: false))
        {
            // Sends from RabbitMQ go to the urgent queue, ahead of the map-filled regular work.
            _scheduler.EnqueueUrgent(slot);
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation("Send items for mailbox {Type}/{MailboxId}: slot queued as urgent ({SlotState})",
                    slot.Type, slot.MailboxId, slot.Describe());
        }
        else
        {
            // The lock is handed back when the slot refuses to be queued.
            lockHandle.Release();
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
                _logger.LogWarning("Send items for mailbox {Type}/{MailboxId}: slot was not queued ({SlotState})",
                    slot.Type, slot.MailboxId, slot.Describe());
        }
    }

    /// <summary>Mailbox key of a send item: a user inbox priority, otherwise the customer.</summary>
    private static (long UserEmailId, long CustomerId) MailboxKey(EmailMessageSendItem item) =>
        item.UserEmailId > 0 ? (item.UserEmailId, 0L) : (0L, item.CustomerId ?? 0L);

    /// <summary>
    /// Feeds a mailbox fetch or folder sync request into the internal queue when this
    /// process holds the mailbox lock: another process's lock rejects the request.
    /// </summary>
    private void RequestMailboxWork(long userEmailId, bool syncFolders)
    {
        // Ids of zero or less are ignored before any lock call.
        if (userEmailId <= 0) return;

        // RabbitMQ only feeds the internal queue when this process holds the mailbox lock.
        var handle = _lockService.TryDeclareAsync(
                EmailLockEntityTypes.UserEmail,
                MailboxLockId(userEmailId),
                "lock",
                LockDescription,
                OnLockEvictedAsync).ConfigureAwait(false).GetAwaiter().GetResult();
        // Runs synchronously on the RabbitMQ thread and blocks it until the lock service answers;
        // a failed declare means another process owns the mailbox, so that process is expected to
        // handle it.
        if (!handle.Success)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation("RabbitMQ request for mailbox {UserEmailId} (syncFolders={SyncFolders}) rejected: mailbox lock is not available (held by another process or not our turn)",
                    userEmailId, syncFolders);
            return;
        }

        // Only the id and the kind are queued; the rate limit and the ownership lock are applied
        // later by the fill loop.
        _mailboxRequests.Enqueue((userEmailId, syncFolders));
        _scheduler.Wake();
        if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
            _logger.LogInformation("RabbitMQ request for mailbox {UserEmailId} (syncFolders={SyncFolders}) accepted: mailbox lock declared by this process",
                userEmailId, syncFolders);
    }

    /// <summary>
    /// Mailbox request rate limit: passes the request when the work is allowed, marks it
    /// for the wait (NextAllowedAt) otherwise so the fill loop retries it once due.
    /// A request already waiting is merged with the deferred one.
    /// A lock that cannot be checked never blocks the work.
    /// </summary>
    private async Task<bool> PassRateLimitAsync((long UserEmailId, bool SyncFolders) request, string aspect,
        TimeSpan minInterval, CancellationToken ct)
    {
        var userEmailId = request.UserEmailId;
        // A request with the same mailbox and kind that is already deferred returns false at once
        // and keeps its earlier due time, so a burst of requests yields one retry.
        if (_deferredRequests.TryGetValue(request, out _))
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
                _logger.LogDebug(
                    "Request for mailbox {UserEmailId} merged with deferred one ('{Aspect}', until {DueAt:O})",
                    userEmailId, aspect, _deferredRequests[request]);
            return false;
        }

        TimeBasedLockResult result;
        try
        {
            // The time-based lock on this mailbox and aspect grants the work at most once per
            // minInterval, across all processes sharing the lock service.
            result = await _lockService.TryAcquireTimeBasedAsync(
                EmailLockEntityTypes.UserEmail, MailboxLockId(userEmailId), aspect,
                minInterval, aspect, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A lock-service failure lets the request through, so an outage of the rate limit does
            // not stop fetches; cancellation of the loop's own token is rethrown instead.
            _logger.LogWarning(ex, "Rate limit '{Aspect}' for mailbox {UserEmailId} is not checked: {Error}",
                aspect, userEmailId, ex.Message);
            return true;
        }

        // No result or acquired: the work is allowed.
        if (result == null || result.Acquired)
        {
            // A null result is treated like a grant.
            return true;
        }

        // The due time is NextAllowedAt, but not sooner than MinDeferDelay from now; for example,
        // now 12:00:00 with NextAllowedAt 12:00:00.5 gives 12:00:01, and NextAllowedAt 12:00:30
        // stays 12:00:30.
        var now = _clock.UtcNow.UtcDateTime;
        var dueAt = result.NextAllowedAt.HasValue && result.NextAllowedAt.Value > now + MinDeferDelay
            ? result.NextAllowedAt.Value
            : now + MinDeferDelay;
        // The due time is also capped at now plus the larger of minInterval and MinDeferDelay; for
        // example, minInterval 60 s with NextAllowedAt five minutes away gives now plus 60 s.
        var maxDueAt = now + (minInterval > MinDeferDelay ? minInterval : MinDeferDelay);
        if (dueAt > maxDueAt)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
                _logger.LogWarning(
                    "Rate limit '{Aspect}' for mailbox {UserEmailId}: NextAllowedAt {NextAllowedAt:O} is beyond min interval {MinInterval}, clock or time zone mismatch",
                    aspect, userEmailId, dueAt, minInterval);
            dueAt = maxDueAt;
        }

        // Stored under the full request key, so a deferred fetch and a deferred folder sync of one
        // mailbox wait apart.
        _deferredRequests[request] = dueAt;
        if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
            _logger.LogInformation("Request for mailbox {UserEmailId} deferred by rate limit '{Aspect}' (min interval {MinInterval}) until {DueAt:O}",
                userEmailId, aspect, minInterval, dueAt);
        return false;
    }

    /// <summary>Moves due deferred requests back into the internal queue.</summary>
    private void EnqueueDueDeferredRequests()
    {
        // The common case with nothing deferred returns without reading the clock.
        if (_deferredRequests.Count == 0)
        {
            return;
        }

        var now = _clock.UtcNow.UtcDateTime;
        // ToList snapshots the due keys before the dictionary is changed inside the loop.
        foreach (var request in _deferredRequests.Where(x => x.Value <= now).Select(x => x.Key).ToList())
        {
            _deferredRequests.Remove(request);
            _mailboxRequests.Enqueue(request);
        }
    }

    /// <summary>Caps a fill-loop sleep by the nearest deferred request due time.</summary>
    private TimeSpan UntilDeferredDue(TimeSpan wait)
    {
        // With nothing deferred, the wait is returned unchanged.
        if (_deferredRequests.Count == 0)
        {
            return wait;
        }

        // The earliest due time among all deferred requests sets the cap, so the loop wakes in
        // time for it.
        var untilDue = _deferredRequests.Values.Min() - _clock.UtcNow.UtcDateTime;
        if (untilDue < TimeSpan.Zero)
        {
            untilDue = TimeSpan.Zero;
        }

        // The result is the smaller of the two; for example, a wait of 1 s with the nearest due
        // time 300 ms ahead gives 300 ms, and a past due time gives zero.
        return untilDue < wait ? untilDue : wait;
    }

    /// <summary>
    /// The invariant culture keeps the lock id a plain digit string whatever the thread culture,
    /// which is what OnLockEvictedAsync parses back.
    /// </summary>
    private static string MailboxLockId(long mailboxId) =>
        mailboxId.ToString(CultureInfo.InvariantCulture);

    private Task<LockHandle?> TryAcquireAsync(EmailTasksSlot slot, CancellationToken ct)
    {
        // The entity type follows the slot type, so user and customer mailboxes with the same
        // numeric id take separate locks.
        var entityType = slot.Type == EmailSlotType.CustomerEmail
            ? EmailLockEntityTypes.CustomerEmail
            : EmailLockEntityTypes.UserEmail;
        // Returns null when the lock is not granted; callers treat null as another process owning
        // the mailbox.
        return _lockService.TryAcquireOwnershipAsync(
            entityType,
            MailboxLockId(slot.MailboxId),
            "lock",
            LockDescription,
            OnLockEvictedAsync,
            ct);
    }

    /// <summary>
    /// Release callback of a taken mailbox lock: the lock service evicted it, so the
    /// slot must stop using the mailbox instead of working without the lock.
    /// </summary>
    private Task OnLockEvictedAsync(int entityType, string entityId, CancellationToken ct)
    {
        // Stays false for an id that does not parse or for a slot that has already been removed,
        // and then only the eviction is logged.
        var hasUrgentWork = false;
        if (long.TryParse(entityId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mailboxId))
        {
            // Rebuilds the dictionary key from the entity type; for example, a customer entity
            // with id 42 maps to (0, 42) and a user entity with id 42 maps to (42, 0).
            var key = entityType == EmailLockEntityTypes.CustomerEmail ? (0L, mailboxId) : (mailboxId, 0L);
            if (_mailboxSlots.TryGetValue(key, out var slot))
            {
                // MarkLockLost's result decides between the warning with a scheduler wake and the
                // plain eviction log.
                hasUrgentWork = slot.MarkLockLost();
            }
        }

        if (hasUrgentWork)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
                _logger.LogWarning(
                    "Mailbox lock {EntityType}/{EntityId} lost while slot was holding it: mailbox work is stopped",
                    entityType, entityId);
            // Wakes the scheduler so waiting workers and the fill loop see the changed slot right
            // away.
            _scheduler.Wake();
        }
        else if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
        {
            _logger.LogInformation("Mailbox lock {EntityType}/{EntityId} evicted",
                entityType, entityId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// GetOrAdd creates the slot only for a new key; a positive UserEmailId gives a user slot and
    /// anything else a customer slot, so (0, 0) gives a customer slot with id zero.
    /// </summary>
    private EmailTasksSlot GetSlot(long userEmailId, long customerId) =>
        _mailboxSlots.GetOrAdd((userEmailId, customerId), key =>
            key.UserEmailId > 0
                ? new EmailTasksSlot(EmailSlotType.UserEmail, key.UserEmailId, 0)
                : new EmailTasksSlot(EmailSlotType.CustomerEmail, 0, key.CustomerId));

    private void RemoveIdleSlots()
    {
        // Enumerating a ConcurrentDictionary while removing from it is allowed; slots added during
        // the walk may or may not be seen.
        foreach (var slot in _mailboxSlots.Values)
        {
            RemoveSlotIfIdle(slot);
        }
    }

    private void RemoveSlotIfIdle(EmailTasksSlot slot)
    {
        // A slot is kept while it is queued or running, or while it holds urgent or heavy work
        // that has not been queued yet.
        if (!slot.IsIdle || slot.HasUrgentWork || slot.HasHeavyWork)
        {
            return;
        }

        // A paused slot is kept: the pause must survive empty rounds.
        if (slot.IsSendingPaused(_clock.UtcNow.UtcDateTime))
        {
            return;
        }

        // Removed only while the key still maps to this slot.
        _mailboxSlots.TryRemove(new KeyValuePair<(long, long), EmailTasksSlot>(
            (slot.UserEmailId, slot.CustomerId), slot));
    }
}
