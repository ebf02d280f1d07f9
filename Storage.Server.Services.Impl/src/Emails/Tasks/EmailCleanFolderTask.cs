/*
 * Empties one folder version of an email account in three resumable steps, with progress kept in
 * an EmailCleanCheckpoint of Step and LastId. Step 1 pages through New messages, deletes their
 * attachments and marks them DeletePending. Step 2 pages through DeletePending messages, flags and
 * expunges their UIDs in the IMAP folder, and marks them Deleted. Step 3 deletes message rows in
 * batches, then either goes back to step 1 or recalculates folder counters and sets IsComplete.
 * Load restores the checkpoint before work starts, each ExecuteWorkItem call runs batches until
 * the deadline, and Suspend and Complete write the checkpoint back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Files;

namespace Storage.Server.Services.Impl.Emails.Tasks
{
	public sealed class EmailCleanFolderTask : EmailFolderTask
	{
		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions();
		/// <summary>
		/// Delay between IMAP batches in step 2, 100 ms.
		/// </summary>
		private static readonly TimeSpan ImapBatchPause = TimeSpan.FromMilliseconds(100);

		private readonly IEmailMessageRepository _emailMessageRepository;
		private readonly EmailAttachmentCleaner _attachmentCleaner;
		private readonly IEmailFolderRepository _emailFolderRepository;
		private readonly ISessionProvider _sessionProvider;
		private readonly ISystemClock _clock;
		private readonly ILogger _logger;
		private readonly long _folderId;
		private readonly int _folderVersion;

		/// <summary>
		/// Placeholder until Load replaces it. Its Step of 0 is raised to 1 there.
		/// </summary>
		private EmailCleanCheckpoint _checkpoint = new EmailCleanCheckpoint();

		public EmailCleanFolderTask(long userEmailId, EmailBackgroundTask backgroundTask, IEmailMessageRepository emailMessageRepository, IEmailAttachmentRepository emailAttachmentRepository, IFileService fileService, EmailSession session,
									IEmailFolderRepository emailFolderRepository, ISessionProvider sessionProvider, ILoggerFactory loggerFactory, ISystemClock clock)
			: base(EmailTaskType.Clean, userEmailId, backgroundTask, session)
		{
			ArgumentNullException.ThrowIfNull(loggerFactory);

			// Folder id and version come from the task payload and stay fixed for the task's life.
			// Every repository query filters on both.
			var taskInfo = EmailTaskInfoPayloadSerializer.DeserializeEmailFolderCleanupTaskInfo(BackgroundTask.Payload);
			_folderId = taskInfo.FolderId;
			_folderVersion = taskInfo.FolderVersion;
			_emailMessageRepository = emailMessageRepository ?? throw new ArgumentNullException(nameof(emailMessageRepository));
			_attachmentCleaner = new EmailAttachmentCleaner(emailAttachmentRepository, fileService);
			_emailFolderRepository = emailFolderRepository ?? throw new ArgumentNullException(nameof(emailFolderRepository));
			_sessionProvider = sessionProvider ?? throw new ArgumentNullException(nameof(sessionProvider));
			_clock = clock ?? throw new ArgumentNullException(nameof(clock));
			_logger = loggerFactory.CreateLogger<EmailCleanFolderTask>();
		}

		/// <summary>
		/// Batch size for message ids, UID links and row deletions in all three steps.
		/// </summary>
		private int MaxItemsPerBatch => 100;

		public override Task Load()
		{
			_checkpoint = LoadCheckpoint(Checkpoint);
			// Step is 0 when the stored checkpoint was empty, so a fresh task starts at step 1.
			if (_checkpoint.Step <= 0)
				_checkpoint.Step = 1;

			if (_logger.IsEnabled(LogLevel.Debug))
				_logger.LogDebug("Clean task {TaskId} loaded: folder={FolderId}, version={Version}, step={Step}, lastId={LastId}",
					BackgroundTaskId, _folderId, _folderVersion, _checkpoint.Step, _checkpoint.LastId);

			return Task.CompletedTask;
		}

		public override Task Suspend()
		{
			Checkpoint = BuildCheckpoint(_checkpoint);

			if (_logger.IsEnabled(LogLevel.Debug))
				_logger.LogDebug("Clean task {TaskId} suspended: step={Step}, lastId={LastId}",
					BackgroundTaskId, _checkpoint.Step, _checkpoint.LastId);

			return Task.CompletedTask;
		}

		public override Task Complete()
		{
			Checkpoint = BuildCheckpoint(_checkpoint);
			return Task.CompletedTask;
		}

		public override Task ExecuteWorkItem(DateTime deadline)
		{
			// Step picks the handler. A stored Step outside 1 to 3, such as 4, throws here.
			return _checkpoint.Step switch
			{
				1 => ExecuteStep1Async(deadline),
				2 => ExecuteStep2Async(deadline),
				3 => ExecuteStep3Async(deadline),
				_ => throw new InvalidOperationException($"Clean task {BackgroundTaskId}: unknown step {_checkpoint.Step}")
			};
		}

		// ================= Шаг 1: удалить вложения и пометить письма к удалению =================

		private async Task ExecuteStep1Async(DateTime deadline)
		{
			using var ctx = _sessionProvider.Get(null);
			while (true)
			{
				// _checkpoint.LastId is the paging cursor, so a resumed task continues after the
				// last processed batch.
				var ids = await _emailMessageRepository.GetIdsAsync(EmailMessageStatus.New, _checkpoint.LastId, _folderId, _folderVersion, MaxItemsPerBatch, ctx).ConfigureAwait(false);
				if (ids.Count == 0)
				{
					MoveToStep(2);
					return;
				}

				// Attachments are deleted before the status change. If deletion throws, the batch
				// is still New and is fetched again on the next run.
				var deletedFiles = await _attachmentCleaner.DeleteAttachmentsAsync(ids, ctx).ConfigureAwait(false);
				_emailMessageRepository.SetStatus(ids, EmailMessageStatus.DeletePending, ctx);
				_checkpoint.LastId = ids[^1];

				if (_logger.IsEnabled(LogLevel.Debug))
					_logger.LogDebug("Clean task {TaskId} step 1: {Count} messages, {Files} files deleted, lastId={LastId}",
						BackgroundTaskId, ids.Count, deletedFiles, _checkpoint.LastId);

				// The deadline is checked only after a whole batch, so one batch can run past it.
				if (IsDeadlineReached(deadline))
					return;
			}
		}

		// ================= Шаг 2: физическое удаление писем на IMAP-сервере =================

		private async Task ExecuteStep2Async(DateTime deadline)
		{
			using var ctx = _sessionProvider.Get(null);
			// LastId was reset to 0 by MoveToStep, so step 2 pages from the start.
			var uidLinks = await GetLocalDeletedAsync(ctx).ConfigureAwait(false);
			if (uidLinks.Count == 0)
			{
				MoveToStep(3);
				return;
			}

			var folder = _emailFolderRepository.GetById(_folderId, ctx);
			var imapPath = folder == null ? null : EmailTaskImap.ResolveImapPath(folder);
			// With no folder row or no IMAP path, only the current batch is marked Deleted and the
			// method returns. Later calls handle the remaining batches the same way.
			if (string.IsNullOrWhiteSpace(imapPath))
			{
				_logger.LogWarning("Clean task {TaskId}: folder {FolderId} not found or has no IMAP path, messages are deleted locally only",
					BackgroundTaskId, _folderId);
				MarkDeleted(uidLinks, ctx);
				return;
			}

			var client = EmailTaskImap.GetConnectedClient(Session, $"Clean task {BackgroundTaskId}", UserEmailId);
			IMailFolder? imapFolder = null;
			try
			{
				// Opening passes the stored UidValidity so the helper can report a mismatch.
				var open = await EmailTaskImap.OpenForWriteAsync(client, imapPath, folder.UidValidity).ConfigureAwait(false);
				imapFolder = open.Folder;
				if (open.Status == ImapFolderOpenStatus.NotFound)
				{
					_logger.LogWarning("Clean task {TaskId}: IMAP folder '{Path}' not found, messages are deleted locally only",
						BackgroundTaskId, imapPath);
					MarkDeleted(uidLinks, ctx);
					return;
				}
				// Under a new UID validity the stored UIDs may name other messages on the server,
				// so nothing is expunged remotely.
				if (open.Status == ImapFolderOpenStatus.UidValidityChanged)
				{
					_logger.LogWarning("Clean task {TaskId}: UID validity changed for folder {FolderId} ({Old} → {New}), messages are deleted locally only",
						BackgroundTaskId, _folderId, folder.UidValidity, imapFolder.UidValidity);
					MarkDeleted(uidLinks, ctx);
					return;
				}

				// With UIDPLUS the expunge is limited to these UIDs. A plain EXPUNGE removes every
				// message flagged Deleted in the folder.
				var hasUidPlus = client.Capabilities.HasFlag(ImapCapabilities.UidPlus);
				while (true)
				{
					// UniqueId holds 32 bits, so a Uid of 0 or one above uint.MaxValue is not sent
					// to the server. Its link is still marked Deleted below.
					var uids = uidLinks
						.Where(x => x.Uid > 0 && x.Uid <= uint.MaxValue)
						.Select(x => new UniqueId((uint)x.Uid))
						.ToList();

					// If every Uid in the batch was filtered out, the IMAP calls are skipped.
					if (uids.Count > 0)
					{
						await imapFolder.AddFlagsAsync(uids, MessageFlags.Deleted, true).ConfigureAwait(false);
						if (hasUidPlus)
							await imapFolder.ExpungeAsync(uids).ConfigureAwait(false);
						else
							await imapFolder.ExpungeAsync().ConfigureAwait(false);
					}

					// The whole batch is marked, and LastId advances to its last link.
					MarkDeleted(uidLinks, ctx);

					if (IsDeadlineReached(deadline))
						return;

					// The next page is fetched with the advanced cursor. An empty page ends step
					// 2.
					uidLinks = await GetLocalDeletedAsync(ctx).ConfigureAwait(false);
					if (uidLinks.Count == 0)
					{
						MoveToStep(3);
						return;
					}
					await Task.Delay(ImapBatchPause).ConfigureAwait(false);
				}
			}
			finally
			{
				// Runs on every return and on exceptions. imapFolder is still null if opening
				// threw.
				await EmailTaskImap.CloseQuietlyAsync(imapFolder, _logger, BackgroundTaskId, _folderId).ConfigureAwait(false);
			}
		}

		// ================= Шаг 3: удалить сообщения в БД =================

		private async Task ExecuteStep3Async(DateTime deadline)
		{
			// If the deadline has already passed, this call does nothing and step 3 resumes on the
			// next call.
			while (!IsDeadlineReached(deadline))
			{
				// Deletes up to 100 rows per call and returns the count. A count of zero or less
				// means nothing was left to delete.
				var rows = _emailMessageRepository.DeleteByCleanTask(_folderId, _folderVersion, MaxItemsPerBatch);
				if (rows <= 0)
				{
					// Undeleted messages still exist in this folder version, so the cycle restarts
					// at step 1 to clean them the same way.
					if (await HasMessagesAsync().ConfigureAwait(false))
					{
						MoveToStep(1);
						return;
					}

					// A failed counter recalculation is only logged and does not stop the task
					// from completing.
					try
					{
						_emailMessageRepository.RecalcFolderCounters(new[] { _folderId });
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "RecalcFolderCounters failed: folder={FolderId}", _folderId);
					}

					IsComplete = true;
					if (_logger.IsEnabled(LogLevel.Information))
						_logger.LogInformation("Clean task {TaskId} completed: folder={FolderId}", BackgroundTaskId, _folderId);
					return;
				}
			}
		}

		// ================= Общие методы =================

		private async Task<bool> HasMessagesAsync()
		{
			// Opens its own session, separate from the callers' sessions.
			using var ctx = _sessionProvider.Get(null);
			return await _emailMessageRepository.ExistsUndeleted(_folderId, _folderVersion, ctx).ConfigureAwait(false);
		}

		private Task<List<EmailMessageUidLink>> GetLocalDeletedAsync(ISessionContext ctx)
		{
			return _emailMessageRepository.GetUidLinksAsync(EmailMessageStatus.DeletePending, _checkpoint.LastId, _folderId, _folderVersion, MaxItemsPerBatch, ctx);
		}

		private void MarkDeleted(IReadOnlyList<EmailMessageUidLink> uidLinks, ISessionContext ctx)
		{
			_emailMessageRepository.SetStatus(uidLinks.Select(x => x.Id).ToList(), EmailMessageStatus.Deleted, ctx);
			// uidLinks must not be empty, because [^1] would throw. Every caller passes a list it
			// has already checked for entries.
			_checkpoint.LastId = uidLinks[^1].Id;
		}

		private void MoveToStep(int step)
		{
			if (_logger.IsEnabled(LogLevel.Information))
				_logger.LogInformation("Clean task {TaskId}: step {From} → step {To}", BackgroundTaskId, _checkpoint.Step, step);

			_checkpoint.Step = step;
			// The cursor restarts at 0 so the next step's query pages from the beginning.
			_checkpoint.LastId = 0;
		}

		private bool IsDeadlineReached(DateTime deadline)
		{
			// Compares UTC time, so the deadline must be given in UTC.
			return _clock.UtcNow.UtcDateTime >= deadline;
		}

		private static EmailCleanCheckpoint LoadCheckpoint(string? json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return new EmailCleanCheckpoint();

			// Blank input, or JSON that deserializes to null, gives a default checkpoint with Step
			// 0, which Load turns into 1.
			return JsonSerializer.Deserialize<EmailCleanCheckpoint>(json, JsonOptions) ?? new EmailCleanCheckpoint();
		}

		private static string? BuildCheckpoint(EmailCleanCheckpoint checkpoint)
		{
			return JsonSerializer.Serialize(checkpoint, JsonOptions);
		}
	}

	/// <summary>
	/// Serialized as JSON into the task's Checkpoint string between runs.
	/// </summary>
	public sealed class EmailCleanCheckpoint
	{
		/// <summary>
		/// Current step, 1 to 3. A value of 0 means the task has not started.
		/// </summary>
		public int Step { get; set; }

		/// <summary>
		/// Last message id handled in the current step. MoveToStep resets it to 0.
		/// </summary>
		public long LastId { get; set; }
	}
}
