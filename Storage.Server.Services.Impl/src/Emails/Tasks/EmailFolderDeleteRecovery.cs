/*
 * Runs a periodic scan that finds mailboxes the folder repository reports as having orphan
 * deleting folders, and asks the registration service to recover folder-delete tasks for each one.
 * RunIfDueAsync compares the clock with _nextRunAt and moves that time forward before it queries.
 * It then fetches one batch of mailbox ids and adds up the task counts that RecoverMailboxAsync
 * returns. RecoverMailboxAsync logs a failure for one mailbox and returns 0, so the remaining
 * mailboxes in the batch are still processed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails.Tasks
{
	/// <summary>
	/// Периодически проверяет, нет ли зависших Folder-delete задач, и запускает восстановление
	///  по тем почтовым ящикам, в которых остались папки в состоянии DELETING без задачи.
	/// </summary>
	public sealed class EmailFolderDeleteRecovery
	{
		private readonly IEmailFolderRepository _folderRepository;
		private readonly IEmailTasksRegistrationService _registrationService;
		private readonly EmailTasksOptions _options;
		private readonly ISystemClock _clock;
		private readonly ILogger<EmailFolderDeleteRecovery> _logger;
		/// <summary>
		/// Starts at DateTime.MinValue, so the first call to RunIfDueAsync always runs a pass.
		/// </summary>
		private DateTime _nextRunAt;

		/// <summary>
		/// Passed to the repository as the batch limit for a single pass.
		/// </summary>
		private const int MailboxBatchSize = 100;

		public EmailFolderDeleteRecovery(IEmailFolderRepository folderRepository, IEmailTasksRegistrationService registrationService, EmailTasksOptions options, ISystemClock clock, ILogger<EmailFolderDeleteRecovery> logger)
		{
			_folderRepository = folderRepository;
			_registrationService = registrationService;
			_options = options;
			_clock = clock;
			_logger = logger;
		}

		/// <summary>
		/// Запускает проверку, если пришло время очередного прохода. Возвращает число созданных задач восстановления.
		/// </summary>
		public async Task<int> RunIfDueAsync(CancellationToken cancellationToken)
		{
			var now = _clock.UtcNow.UtcDateTime;
			if (now < _nextRunAt)
			{
				return 0;
			}
			// The interval is clamped to at least one second, so a setting of 0 gives a next run
			// at now+1s. It is set before the query, so a pass whose query throws still waits a
			// full interval.
			_nextRunAt = now.AddSeconds(Math.Max(1, _options.FolderDeleteRecoveryIntervalSeconds));
			var mailboxIds = await _folderRepository.GetMailboxesWithOrphanDeletingFoldersAsync(MailboxBatchSize, cancellationToken).ConfigureAwait(false);
			var created = 0;
			foreach (var userEmailId in mailboxIds)
			{
				created += await RecoverMailboxAsync(userEmailId, cancellationToken).ConfigureAwait(false);
			}
			return created;
		}

		private async Task<int> RecoverMailboxAsync(long userEmailId, CancellationToken cancellationToken)
		{
			// The filter lets an OperationCanceledException propagate only while this token is
			// cancelled. Any other exception, or a cancellation from another source, is logged and
			// counts as 0 created tasks.
			try
			{
				return await _registrationService.RecoverFolderDeleteTasksAsync(userEmailId, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
			{
				if (_logger.IsEnabled(LogLevel.Error))
				{
					_logger.LogError(ex, "Folder delete tasks recovery failed for mailbox {UserEmailId}", userEmailId);
				}
				return 0;
			}
		}
	}
}
