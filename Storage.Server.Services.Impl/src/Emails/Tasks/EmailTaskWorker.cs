/*
 * Runs one worker loop of the email task scheduler. The worker repeatedly dequeues a mailbox slot,
 * obtains an email session for it, and spends one timeslice on that mailbox before releasing the
 * session and handing the slot back. Within a timeslice, urgent work is tried first: a batch of
 * outgoing messages, then an inbox fetch, then a resumable folder sync. Only when none of these is
 * pending does it run one step of background folder work, gated by the scheduler's heavy gate.
 * Every task goes through RunAsync, which loads it, executes work items until done, deadline,
 * cancellation or yield, and then completes or suspends it. Background task state is written
 * through EmailTasksMapRepository so progress carries over between quanta.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Files;

namespace Storage.Server.Services.Impl.Emails.Tasks
{
	
	/// <summary>
	/// All fields are readonly. Per-mailbox progress lives on the EmailTasksSlot: the current sync
	/// and heavy tasks, queued send ids and pauses. Work suspended in one quantum is therefore
	/// picked up from the slot in a later one.
	/// </summary>
	public sealed class EmailTaskWorker
	{
		/// <summary>
		/// Source of slots, owner of the shared heavy gate, and target of urgent requeues and
		/// wake-ups.
		/// </summary>
		private readonly EmailTasksScheduler _scheduler;
		private readonly EmailTasksOptions _options;
		private readonly ISystemClock _clock;
		private readonly ILogger _logger;
		/// <summary>
		/// Optional constructor argument. Supplies the sync task's dependencies, the sending
		/// dependencies and the EmailTasksMapRepository used to persist background task state.
		/// </summary>
		private readonly EmailTaskDependencies _dependencies;
		private readonly IEmailFetchService _emailFetchService;
		private readonly EmailSessionPool _emailSessionPool;
		private readonly ISessionProvider _sessionProvider;
		private readonly IEmailMessageRepository _emailMessageRepository;
		private readonly IEmailAttachmentRepository _attachmentRepository;
		private readonly IFileService _fileService;
		private readonly IUserEmailRepository _userEmailRepository;
		private readonly IEmailFolderRepository _emailFolderRepository;
		private readonly ILoggerFactory _loggerFactory;

		/// <summary>
		/// Batch size passed to TakeSendItems, so sending is split into several urgent steps with
		/// the deadline checked between them.
		/// </summary>
		private const int SendBatchSize = 5;

		public EmailTaskWorker(int id, EmailTasksScheduler scheduler, EmailTasksOptions options,
			ISystemClock clock, ILogger logger, IEmailFetchService emailFetchService,
			EmailSessionPool emailSessionPool,
			ISessionProvider sessionProvider,
			IEmailMessageRepository emailMessageRepository,
			IEmailAttachmentRepository attachmentRepository,
			IFileService fileService, IUserEmailRepository userEmailRepository,
			IEmailFolderRepository emailFolderRepository, ILoggerFactory loggerFactory,
			EmailTaskDependencies dependencies = null
			)
		{
			_dependencies = dependencies;
			Id = id;
			_scheduler = scheduler;
			_options = options;
			_clock = clock;
			_logger = logger;
			_emailFetchService = emailFetchService;
			_emailSessionPool = emailSessionPool;
			_sessionProvider = sessionProvider;
			_emailMessageRepository = emailMessageRepository;
			_attachmentRepository = attachmentRepository;
			_fileService = fileService;
			_userEmailRepository = userEmailRepository;
			_emailFolderRepository = emailFolderRepository;
			_loggerFactory = loggerFactory;
		}

		/// <summary>
		/// Worker number, used only to tag log messages.
		/// </summary>
		public int Id { get; }

		/// <summary>
		/// Each iteration is one quantum for one dequeued mailbox. Failures inside a quantum are
		/// logged and swallowed so the loop goes on to the next slot. A dequeue that fails for any
		/// reason other than ct cancellation propagates out of this method.
		/// </summary>
		public async Task ExecuteAsync(CancellationToken ct)
		{
			while (!ct.IsCancellationRequested)
			{
				EmailTasksSlot slot;
				try
				{
					// A cancellation while waiting here is the normal shutdown path and leaves the
					// loop via break without touching any slot.
					slot = await _scheduler.DequeueAsync(ct).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested)
				{
					break;
				}

				if (_logger.IsEnabled(LogLevel.Information))
					_logger.LogInformation("Worker {WorkerId}: mailbox {SlotType}/{MailboxId} taken from queue ({SlotState})",
						Id, slot.Type, slot.MailboxId, slot.Describe());

				// Measures the whole quantum, including session acquisition, for the failure,
				// requeue and release log lines.
				var quantum = Stopwatch.StartNew();
				// Stays null if GetSessionAsync throws, so the finally block releases only a
				// session that was actually obtained.
				EmailSession session = null;
				try
				{
					// A null session is not treated as an error here: LogSession warns about it
					// and processing still runs, passing the null session on to the tasks.
					session = await GetSessionAsync(slot, ct).ConfigureAwait(false);
					LogSession(slot, session);
					await ProcessSlotAsync(slot, session, ct).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested)
				{
					if (_logger.IsEnabled(LogLevel.Information))
						_logger.LogInformation("Worker {WorkerId}: mailbox {SlotType}/{MailboxId} interrupted by service stop",
							Id, slot.Type, slot.MailboxId);
				}
				catch (Exception ex)
				{
					if (_logger.IsEnabled(LogLevel.Error))
						_logger.LogError(ex, "Worker {WorkerId}: mailbox {SlotType}/{MailboxId} failed after {ElapsedMs} ms ({SlotState})",
							Id, slot.Type, slot.MailboxId, quantum.ElapsedMilliseconds, slot.Describe());
				}
				finally
				{
					// Both calls run after success, failure and cancellation alike. ReleaseSession
					// swallows its own errors so CompleteSlot is always reached.
					ReleaseSession(slot, session);
					CompleteSlot(slot, quantum, ct);
				}
			}
		}

		/// <summary>
		/// Errors from Release are logged, not rethrown, because this runs inside ExecuteAsync's
		/// finally block. An exception there would skip CompleteSlot and end the worker loop.
		/// </summary>
		private void ReleaseSession(EmailTasksSlot slot, EmailSession session)
		{
			try
			{
				session?.Release();
			}
			catch (Exception ex)
			{
				if (_logger.IsEnabled(LogLevel.Error))
					_logger.LogError(ex, "Worker {WorkerId}: mailbox {SlotType}/{MailboxId} session is not released: {Error}",
						Id, slot.Type, slot.MailboxId, ex.Message);
			}
		}

		
		/// <summary>
		/// Opens a data context only for the lookup and disposes it once the pool returns; the
		/// returned session is used after the context is gone. UserEmail slots get IMAP, plus SMTP
		/// when sends are queued. Customer slots get SMTP only.
		/// </summary>
		private async Task<EmailSession> GetSessionAsync(EmailTasksSlot slot, CancellationToken ct)
		{
			using (var ctx = _sessionProvider.Get())
			{
				switch (slot.Type)
				{
					case EmailSlotType.UserEmail:
						return await _emailSessionPool.GetSessionByUserEmailAsync(slot.UserEmailId,
							ctx, UserEmailConnections(slot), ct).ConfigureAwait(false);

					case EmailSlotType.CustomerEmail:
						return await _emailSessionPool.GetSessionByCustomerAsync(
							(int)slot.CustomerId, ctx, EmailSessionConnections.Smtp, ct).ConfigureAwait(false);
					default:
						// This throws inside ExecuteAsync's try, so the quantum is logged as
						// failed and the slot still goes through CompleteSlot.
						throw new InvalidOperationException($"Unknown slot type {slot.Type}");
				}
			}
		}

		/// <summary>
		/// For an existing session, logs which connections it has. "none" is written for an absent
		/// IMAP or SMTP connection, and connected=false when there is no client.
		/// </summary>
		private void LogSession(EmailTasksSlot slot, EmailSession session)
		{
			if (session == null)
			{
				if (_logger.IsEnabled(LogLevel.Warning))
					_logger.LogWarning("Worker {WorkerId}: mailbox {SlotType}/{MailboxId} has no session (mailbox not found or session creation failed)",
						Id, slot.Type, slot.MailboxId);
				return;
			}

			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Worker {WorkerId}: mailbox {SlotType}/{MailboxId} session {SessionKey}: account={HasAccount}, imap={ImapStatus} (connected={ImapConnected}), smtp={SmtpStatus}",
					Id, slot.Type, slot.MailboxId, session.Key, session.UserEmailHolder != null,
					session.Imap?.Status.ToString() ?? "none",
					session.Imap?.Client?.IsConnected ?? false,
					session.Smtp?.Status.ToString() ?? "none");
		}

		/// <summary>
		/// Example: a slot with HasSendItems false gets Imap only; with queued sends it gets Imap |
		/// Smtp. SMTP is thus requested only when there is something to send.
		/// </summary>
		private static EmailSessionConnections UserEmailConnections(EmailTasksSlot slot)
		{
			if (!slot.HasSendItems)
				return EmailSessionConnections.Imap;
			return EmailSessionConnections.Imap | EmailSessionConnections.Smtp;
		}

		private async Task ProcessSlotAsync(EmailTasksSlot slot, EmailSession session, CancellationToken ct)
		{
			// Example: TimesliceSeconds = 30 and a start at time T give a deadline of T + 30 s.
			// The same deadline is passed to every step, so later steps get whatever time is left.
			var deadline = _clock.UtcNow.UtcDateTime + TimeSpan.FromSeconds(_options.TimesliceSeconds);
			var steps = 0;

			// Deadline, cancellation and lock loss are checked only between steps. Inside a step,
			// RunAsync applies the deadline and yield checks itself.
			while (_clock.UtcNow.UtcDateTime < deadline && !ct.IsCancellationRequested && !slot.IsLockLost)
			{
				steps++;
				// Urgent work is tried first on every iteration, and heavy work only when urgent
				// returns false. After any step the loop restarts from urgent, so newly queued
				// sends are seen first.
				if (await ProcessUrgentAsync(slot, session, deadline, ct).ConfigureAwait(false))
					continue;
				if (await ProcessHeavyStepAsync(slot, session, deadline, ct).ConfigureAwait(false))
					continue;

				if (_logger.IsEnabled(LogLevel.Debug))
					_logger.LogDebug("Worker {WorkerId}: mailbox {SlotType}/{MailboxId} has no more work in this quantum after {Steps} steps",
						Id, slot.Type, slot.MailboxId, steps);
				// Returns early when neither kind of work is available, skipping the quantum-ended
				// log below; ExecuteAsync still completes the slot.
				return;
			}

			// Reason precedence: cancellation is reported over a lost lock, and a lost lock over
			// the deadline.
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Worker {WorkerId}: mailbox {SlotType}/{MailboxId} quantum ended ({Reason}) after {Steps} steps",
					Id, slot.Type, slot.MailboxId,
					ct.IsCancellationRequested ? "cancelled" : slot.IsLockLost ? "mailbox lock lost" : "deadline",
					steps);
		}

		//Urgent work: outgoing messages, fetch inbox, sync folders.
		private async Task<bool> ProcessUrgentAsync(EmailTasksSlot slot, EmailSession session, DateTime deadline, CancellationToken ct)
		{
			// Sending goes first. True is returned even when sending was postponed, so the next
			// iteration can move on to fetch or sync.
			var sendItemIds = slot.TakeSendItems(SendBatchSize);
			if (sendItemIds.Count > 0)
			{
				await SendAsync(slot, session, sendItemIds, deadline, ct).ConfigureAwait(false);
				return true;
			}

			// The fetch request is taken before the connection check and is not put back. A fetch
			// requested while IMAP is unavailable is therefore dropped for this quantum, and true
			// lets the loop continue to sync.
			if (slot.TakeFetchInbox())
			{
				// Requires both an Online status and a client object. A null session, a null Imap
				// or a null client all take this skip path.
				if (session?.Imap?.Status != EmailProtocolConnectionStatus.Online || session.Imap.Client == null)
				{
					if (_logger.IsEnabled(LogLevel.Warning))
						_logger.LogWarning("Worker {WorkerId}: fetch inbox skipped for mailbox {UserEmailId}: no IMAP connection (session={HasSession}, status={Status}, client={HasClient})",
							Id, slot.UserEmailId, session != null,
							session?.Imap?.Status.ToString() ?? "none", session?.Imap?.Client != null);
					return true;
				}

				if (_logger.IsEnabled(LogLevel.Information))
					_logger.LogInformation("Worker {WorkerId}: fetch inbox started for mailbox {UserEmailId} (connected={Connected})",
						Id, slot.UserEmailId, session.Imap.Client.IsConnected);

				var fetch = Stopwatch.StartNew();
				try
				{
					await _emailFetchService.Refresh(slot.UserEmailId, session.Imap.Client,
						new EmailRefreshOptions { FetchInbox = true }).ConfigureAwait(false);
				}
				catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
				{
					// The filter lets a ct-caused cancellation pass unlogged. Any other exception,
					// including an OperationCanceledException not caused by ct, is logged and
					// rethrown, and ExecuteAsync reports the quantum as failed.
					if (_logger.IsEnabled(LogLevel.Warning))
						_logger.LogWarning("Worker {WorkerId}: fetch inbox failed for mailbox {UserEmailId} after {ElapsedMs} ms: {Error}",
							Id, slot.UserEmailId, fetch.ElapsedMilliseconds, ex.Message);
					throw;
				}

				if (_logger.IsEnabled(LogLevel.Information))
					_logger.LogInformation("Worker {WorkerId}: fetch inbox finished for mailbox {UserEmailId} in {ElapsedMs} ms",
						Id, slot.UserEmailId, fetch.ElapsedMilliseconds);
				return true;
			}

			// sync folders is a task that is capable of resuming.
			var syncTask = slot.CurrentSyncTask;
			// TakeSyncFolders is evaluated only when no sync is in progress, so a new sync request
			// is not consumed while an earlier sync is still being resumed.
			if (syncTask == null && slot.TakeSyncFolders())
			{
				syncTask = new EmailSyncFoldersTask(slot.UserEmailId, _dependencies, session);
				if (_logger.IsEnabled(LogLevel.Information))
					_logger.LogInformation("Worker {WorkerId}: sync folders started for mailbox {UserEmailId}",
						Id, slot.UserEmailId);
			}
			else if (syncTask != null && _logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Worker {WorkerId}: sync folders continued for mailbox {UserEmailId}",
					Id, slot.UserEmailId);
			}

			if (syncTask == null)
				return false;
	
			// The session is reassigned on every quantum because a resumed sync may carry a
			// session from an earlier quantum that has since been released.
			if (syncTask is EmailMailboxSyncTask mailboxSyncTask)
				mailboxSyncTask.Session = session;
			// Stored on the slot before running so that a suspended sync is found as
			// CurrentSyncTask in the next quantum.
			slot.CurrentSyncTask = syncTask;

			var step = Stopwatch.StartNew();
			// Yields only on a lost lock, not on other urgent work. An unfinished sync stays on
			// the slot to be resumed. A finished one is cleared so a later sync request can start
			// a fresh task.
			var completed = await RunAsync(syncTask, deadline, () => slot.IsLockLost, ct).ConfigureAwait(false);
			if (completed)
				slot.CurrentSyncTask = null;
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Worker {WorkerId}: sync folders for mailbox {UserEmailId} {Result} in {ElapsedMs} ms",
					Id, slot.UserEmailId, completed ? "finished" : "suspended (continues next quantum)", step.ElapsedMilliseconds);
			return true;
		}

		//Sends one batch of outgoing messages.
		private async Task SendAsync(EmailTasksSlot slot, EmailSession session, List<long> sendItemIds,
			DateTime deadline, CancellationToken ct)
		{
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Worker {WorkerId}: send started for mailbox {SlotType}/{MailboxId}, items [{SendItemIds}]",
					Id, slot.Type, slot.MailboxId, string.Join(",", sendItemIds));
			// _dependencies?.Sending hands the task null when the worker was built without
			// dependencies.
			var sendTask = new EmailSendTask(slot.Type, slot.MailboxId, sendItemIds, session, _dependencies?.Sending);
			var pendingSendItemIds = Array.Empty<long>() as IReadOnlyCollection<long>;
			var send = Stopwatch.StartNew();
			try
			{
				// Never yields early: only the deadline or cancellation can stop a send batch
				// before it completes.
				await RunAsync(sendTask, deadline, () => false, ct).ConfigureAwait(false);
				pendingSendItemIds = sendTask.PendingSendItemIds;
			}
			catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
			{
				if (_logger.IsEnabled(LogLevel.Warning))
					_logger.LogWarning("Worker {WorkerId}: send failed for mailbox {SlotType}/{MailboxId}, items [{SendItemIds}] after {ElapsedMs} ms: {Error}",
						Id, slot.Type, slot.MailboxId, string.Join(",", sendItemIds), send.ElapsedMilliseconds, ex.Message);
				throw;
			}
			finally
			{
				// The whole batch is forgotten on success, failure and cancellation. On failure
				// the exception leaves before AddSendItems, so none of the batch is re-added.
				slot.ForgetSendItems(sendItemIds);
			}

			// Example: a batch of 5 with 2 pending items re-adds those 2, and the finish log
			// reports processed=3.
			if (pendingSendItemIds.Count > 0)
				slot.AddSendItems(pendingSendItemIds);

			if (sendTask.Postponed)
			{
				// Drop the return duplicates; they will be re-queued after the scan pause.
				slot.DropSendItems();

				// The pause length reuses DbScanIntervalSeconds; for example, 60 pauses sending
				// until now + 60 s.
				var postponedUntil = _clock.UtcNow.UtcDateTime + TimeSpan.FromSeconds(_options.DbScanIntervalSeconds);
				slot.PauseSending(postponedUntil);

				if (_logger.IsEnabled(LogLevel.Warning))
					_logger.LogWarning("Worker {WorkerId}: send postponed for mailbox {SlotType}/{MailboxId} until {PausedUntil:O} (mailbox or SMTP server unavailable)",
						Id, slot.Type, slot.MailboxId, postponedUntil);
			}
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Worker {WorkerId}: send finished for mailbox {SlotType}/{MailboxId} in {ElapsedMs} ms: processed={Processed}, pending=[{PendingIds}], postponed={Postponed}",
					Id, slot.Type, slot.MailboxId, send.ElapsedMilliseconds,
					sendItemIds.Count - pendingSendItemIds.Count, string.Join(",", pendingSendItemIds), sendTask.Postponed);
		}
		
		//One step of background (heavy) work of the mailbox: a folder task (sync folders is processed in ProcessUrgentAsync).
		//The number of heavy steps running at the same time is limited by the heavy gate.
		//A suspended task keeps its progress in the checkpoint and continues in a later quantum.
		private async Task<bool> ProcessHeavyStepAsync(EmailTasksSlot slot, EmailSession session,
			DateTime deadline, CancellationToken ct)
		{
			// No heavy step runs while none is queued or while heavy work is paused
			// (PostponeHeavyTaskAsync sets such a pause). Returning false lets ProcessSlotAsync
			// end the quantum early.
			if (!slot.HasHeavyWork || slot.IsHeavyPaused(_clock.UtcNow.UtcDateTime))
				return false;

			// Tries to enter the shared gate without waiting. The Release in the finally below
			// runs only after a successful entry, because this return comes before the try.
			if (!_scheduler.HeavyGate.Wait(0, ct))
			{
				//The limit of heavy workers is reached, this mailbox is postponed.
				if (_logger.IsEnabled(LogLevel.Debug))
					_logger.LogDebug("Worker {WorkerId}: background work of mailbox {UserEmailId} postponed: heavy workers limit reached",
						Id, slot.UserEmailId);
				return false;
			}

			try
			{
				// A task suspended in an earlier quantum is resumed before a new background task
				// is taken from the slot.
				var task = slot.CurrentHeavyTask ?? await CreateHeavyTaskAsync(slot, session).ConfigureAwait(false);
				if(task == null)
					return true; //Task is not executable, but the background task was taken from the slot

				if (task is EmailFolderTask folderTask)
					folderTask.Session = session;
				// Kept on the slot before running, so a task stopped by a lost lock or an
				// exception is still current when the slot is next processed.
				slot.CurrentHeavyTask = task;

				if (_logger.IsEnabled(LogLevel.Information))
					_logger.LogInformation("Worker {WorkerId}: background task {TaskId} ({TaskType}) step started for mailbox {UserEmailId}, checkpoint={Checkpoint}",
						Id, task.BackgroundTaskId, task.Type, slot.UserEmailId, task.Checkpoint ?? "-");

				//Mark the task as Executing, so background task tracking accounts tasks in progress.
				if (task.BackgroundTask.Status != BackgroundTaskStatus.Executing)
				{
					task.BackgroundTask.Status = BackgroundTaskStatus.Executing;
					// Clearing NextRunAtUtc drops the retry time that PostponeHeavyTaskAsync
					// stores after a failure.
					task.BackgroundTask.NextRunAtUtc = null;

					using (var runningCtx = _sessionProvider.Get())
					{
						// CancellationToken.None keeps this status write from being cancelled by a
						// service stop.
						await _dependencies.EmailTasksMapRepository
							.UpdateBackgroundTask(task.BackgroundTask, runningCtx, CancellationToken.None)
							.ConfigureAwait(false);
					}
				}

				var heavy = Stopwatch.StartNew();
				bool completed;
				try
				{
					// Yields as soon as urgent work arrives or the lock is lost. A long background
					// task therefore delays sends and fetches by about one work item.
					completed = await RunAsync(task, deadline, () => slot.HasUrgentWork || slot.IsLockLost, ct)
						.ConfigureAwait(false);
				}
				catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
				{
					// Any failure other than a ct cancellation postpones the task. Returning true
					// makes ProcessSlotAsync loop again rather than end the quantum.
					await PostponeHeavyTaskAsync(slot, task, ex).ConfigureAwait(false);
					return true;
				}

				if (_logger.IsEnabled(LogLevel.Information))
					_logger.LogInformation("Worker {WorkerId}: background task {TaskId} ({TaskType}) for mailbox {UserEmailId} {Result} in {ElapsedMs} ms, checkpoint={Checkpoint}",
						Id, task.BackgroundTaskId, task.Type, slot.UserEmailId,
						completed ? "completed" : "suspended", heavy.ElapsedMilliseconds, task.Checkpoint ?? "-");
				if (completed)
				{
					slot.CurrentHeavyTask = null;
					if (task.BackgroundTaskId.HasValue)
						slot.ForgetBackgroundTask(task.BackgroundTaskId.Value);

					using (var runningCtx = _sessionProvider.Get())
					{
						// task.Error decides the final status: null gives Finished, and anything
						// else gives Error with the message stored as LastError.
						task.BackgroundTask.Status = task.Error == null ? BackgroundTaskStatus.Finished : BackgroundTaskStatus.Error;
						task.BackgroundTask.LastError = task.Error;
						await _dependencies.EmailTasksMapRepository
							.UpdateBackgroundTask(task.BackgroundTask, runningCtx, CancellationToken.None)
							.ConfigureAwait(false);
					}
				}
				else if (slot.IsLockLost)
				{
					//The lock is lost, the checkpoint is not saved.
					if (_logger.IsEnabled(LogLevel.Warning))
						_logger.LogWarning("Worker {WorkerId}: background task {TaskId} for mailbox {UserEmailId} stopped: mailbox lock lost, checkpoint is not saved",
							Id, task.BackgroundTaskId, slot.UserEmailId);
				}
				else
				{
					//The slot did not fit in the quantum, progress is saved in checkpoint.
					task.BackgroundTask.Checkpoint = task.Checkpoint;
					// This branch is also reached on service stop. RunAsync suspends a cancelled
					// task, so its checkpoint is saved with status Waiting.
					task.BackgroundTask.Status = BackgroundTaskStatus.Waiting;
					using (var runningCtx = _sessionProvider.Get())
						await _dependencies.EmailTasksMapRepository
							.UpdateBackgroundTask(task.BackgroundTask, runningCtx, CancellationToken.None)
							.ConfigureAwait(false);
				}
				return true;
			}
			finally
			{
				_scheduler.HeavyGate.Release();
			}
		}

		// Takes the next background task of the mailbox.
		// Creates heavy tasks of supported type
		private async Task<EmailTask> CreateHeavyTaskAsync(EmailTasksSlot slot, EmailSession session)
		{
			// Null comes back in three cases: nothing to take, creation threw (the task is stored
			// as Error), or the type is unsupported (the task is forgotten on the slot with no
			// status write).
			var backgroundTask = slot.TakeHeavyTask();
			if (backgroundTask == null)
				return null;

			try
			{
				var task = CreateTask(slot, backgroundTask, session);
				if (task != null) return task;
			}
			catch (Exception ex)
			{
				await FailBackgroundTaskAsync(slot, backgroundTask, ex)
					.ConfigureAwait(false);
				return null;
			}
			
			if (_logger.IsEnabled(LogLevel.Warning))
				_logger.LogWarning("Background task {TaskId} of type {Type} is not supported yet", backgroundTask.Id, backgroundTask.Type);
			// The type is not supported yet, nothing to execute.
			slot.ForgetBackgroundTask(backgroundTask.Id);
			return null;
		}

		// Postpones the current heavy task and saves its progress.
		private async Task PostponeHeavyTaskAsync(EmailTasksSlot slot, EmailTask task, Exception error)
		{
			// Example: a BackgroundTaskRetryDelaySeconds of 0 or less still gives a 1 s delay,
			// while 30 gives 30 s. The slot pause is set even when the lock is lost.
			var retryAt = _clock.UtcNow.UtcDateTime
				+ TimeSpan.FromSeconds(Math.Max(1, _options.BackgroundTaskRetryDelaySeconds));
			slot.PauseHeavy(retryAt);

			if (_logger.IsEnabled(LogLevel.Warning))
				_logger.LogWarning(error, "Worker {WorkerId}: background task {TaskId} ({TaskType}) for mailbox {UserEmailId} failed, retry after {RetryAt:O}",
					Id, task.BackgroundTaskId, task.Type, slot.UserEmailId, retryAt);
			// With the lock lost, the stored task is left untouched; the in-memory pause above
			// still applies.
			if (slot.IsLockLost)
				return;

			// Stores the checkpoint reached before the failure together with the error message and
			// the retry time.
			task.BackgroundTask.Checkpoint = task.Checkpoint;
			task.BackgroundTask.Status = BackgroundTaskStatus.Waiting;
			task.BackgroundTask.LastError = error.Message;
			task.BackgroundTask.NextRunAtUtc = retryAt;
			using (var ctx = _sessionProvider.Get())
				await _dependencies.EmailTasksMapRepository
					.UpdateBackgroundTask(task.BackgroundTask, ctx, CancellationToken.None)
					.ConfigureAwait(false);
		}

		//the task type supplies the class handling it
		private EmailTask CreateTask(EmailTasksSlot slot, Contracts.BackgroundTasks.EmailBackgroundTask backgroundTask,
			EmailSession session)
		{
			// Unknown types return null, which CreateHeavyTaskAsync logs as unsupported.
			// DeleteFolder receives the bundled EmailFolderTaskServices, while CleanFolder
			// receives the same dependencies one by one.
			switch (backgroundTask.Type)
			{
				case Contracts.BackgroundTasks.EmailBackgroundTaskType.DeleteFolder:
					return new EmailDeleteFolderTask(slot.UserEmailId, backgroundTask,
						CreateFolderTaskServices(), session);

				case Contracts.BackgroundTasks.EmailBackgroundTaskType.CleanFolder:
					return new EmailCleanFolderTask(slot.UserEmailId, backgroundTask,
						_emailMessageRepository, _attachmentRepository, _fileService, session,
						_emailFolderRepository, _sessionProvider, _loggerFactory, _clock);
					
				default:
					return null;
			}
		}

		//Marks the background task that could not be created as failed.
		private async Task FailBackgroundTaskAsync(EmailTasksSlot slot,
			Contracts.BackgroundTasks.EmailBackgroundTask backgroundTask,
			Exception error)
		{
			// Removed from the slot before the status write, then stored as Error with the
			// exception message.
			slot.ForgetBackgroundTask(backgroundTask.Id);
			if (_logger.IsEnabled(LogLevel.Error))
				_logger.LogError(error, "Worker {WorkerId}: background task {TaskId} ({Type}) for mailbox {UserEmailId} cannot be created, marked as failed",
					Id, backgroundTask.Id, backgroundTask.Type, slot.UserEmailId);

			backgroundTask.Status = BackgroundTaskStatus.Error;
			backgroundTask.LastError = error.Message;
			using (var ctx = _sessionProvider.Get())
				await _dependencies.EmailTasksMapRepository
					.UpdateBackgroundTask(backgroundTask, ctx, CancellationToken.None)
					.ConfigureAwait(false);
		}

		private EmailFolderTaskServices CreateFolderTaskServices()
		{
			return new EmailFolderTaskServices(
				_emailMessageRepository,
				_attachmentRepository,
				_fileService,
				_emailFolderRepository,
				_sessionProvider,
				_loggerFactory,
				_clock);
		}
		
		//Runs the task until it is complete or until it can not be completed in the given constraints.
		private async Task<bool> RunAsync(EmailTask task, DateTime deadline, Func<bool> shouldYield, CancellationToken ct)
		{
			// Load runs on every call, including for a task resumed from an earlier quantum.
			await task.Load().ConfigureAwait(false);
			// Conditions are checked before each work item, so an item that starts just before the
			// deadline may finish after it. If shouldYield is already true, no item runs and the
			// task is suspended right after loading.
			while (!task.IsComplete && deadline > _clock.UtcNow.UtcDateTime && !ct.IsCancellationRequested && !shouldYield())
				await task.ExecuteWorkItem(deadline).ConfigureAwait(false);

			// A task already complete after Load runs no work item and goes straight to Complete.
			if (task.IsComplete)
			{
				await task.Complete().ConfigureAwait(false);
				return true;
			}

			// Deadline, cancellation and yield all end in Suspend; the caller decides whether the
			// checkpoint is persisted.
			await task.Suspend().ConfigureAwait(false);
			return false;
		}

		private void CompleteSlot(EmailTasksSlot slot, Stopwatch quantum, CancellationToken ct)
		{
			// CompleteProcessing returns whether urgent work is waiting. During shutdown that
			// result is ignored and the slot is released instead of requeued.
			if (slot.CompleteProcessing())
			{
				if (!ct.IsCancellationRequested)
				{
					// Urgent work is waiting, the mailbox goes back to the urgent queue.
					_scheduler.EnqueueUrgent(slot);
					if (_logger.IsEnabled(LogLevel.Information))
						_logger.LogInformation("Worker {WorkerId}: mailbox {SlotType}/{MailboxId} requeued as urgent after {ElapsedMs} ms ({SlotState})",
							Id, slot.Type, slot.MailboxId, quantum.ElapsedMilliseconds, slot.Describe());
					return;
				}
			}

			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Worker {WorkerId}: mailbox {SlotType}/{MailboxId} released after {ElapsedMs} ms ({SlotState})",
					Id, slot.Type, slot.MailboxId, quantum.ElapsedMilliseconds, slot.Describe());
			// Wake is called on every path except the urgent requeue.
			_scheduler.Wake();
		}
	}
}
