using MailKit;
using MailKit.Net.Smtp;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.Emails.Tasks
{
	/// <summary>
	/// Processes one queued outgoing item per SendAsync call, in two ordered stages: SMTP delivery,
	/// then the Sent copy over IMAP. Item state is recorded through the item's Set*Status methods,
	/// and both stages stop retrying once their try count reaches the configured maximum.
	/// </summary>
	public sealed class EmailSendingVisitor
	{
		//  A temporary account hold-off. When the account's last SMTP status is neither NEW nor OK,
		//  the account is postponed for this long so the pool does not redial non-stop. No persistent
		//  status is set: the postponement is a pure timer.
		private static readonly TimeSpan FailedAccountPause = TimeSpan.FromMinutes(10);

		private readonly EmailSessionPool _sessionPool;
		private readonly IEmailMessageSendItemsRepository _sendItemsRepository;

		private readonly IMimeMessageBuilder _mimeMessageBuilder;
		private readonly SmtpServerStatusCache _serverStatusCache;
		private readonly ISystemClock _clock;
		private readonly EmailTasksOptions _options;
		private readonly ILogger<EmailSendingVisitor> _logger;

		public EmailSendingVisitor(EmailSessionPool sessionPool, IMimeMessageBuilder mimeMessageBuilder,
			SmtpServerStatusCache serverStatusCache, ISystemClock clock, EmailTasksOptions options,
			ILogger<EmailSendingVisitor> logger,
			IEmailMessageSendItemsRepository sendItemsRepository)
		{
			_sessionPool = sessionPool;
			_mimeMessageBuilder = mimeMessageBuilder;
			_serverStatusCache = serverStatusCache;
			_clock = clock;
			_options = options;
			_logger = logger;
			_sendItemsRepository = sendItemsRepository;
		}

		/// <summary>
		/// Decides whether the account behind this session can send right now.
		/// <para>
		/// Sending itself does not need the IMAP folder map: saving into Sent reaches the Sent folder
		/// through <see cref="EmailSession.GetSentFolderAsync"/>. The IMAP connection is ensured here
		/// only when <paramref name="needImap"/> is true; its outcome does not change the result.
		/// </para>
		/// </summary>
		public async Task<EmailSendReadiness> PrepareAsync(EmailSession session, CancellationToken ct, bool needImap = true)
		{
			if (session == null)
				throw new ArgumentNullException(nameof(session));

			if (session.UserEmailHolder == null || !session.SmtpReady)
			{
				if (_logger.IsEnabled(LogLevel.Warning))
				{
					_logger.LogWarning("Send prepare for session {Key}: not configured (account={HasAccount}, smtpReady={SmtpReady})",
						session.Key, session.UserEmailHolder != null, session.SmtpReady);
				}

				return EmailSendReadiness.NotConfigured;
			}

			UserEmail email = session.UserEmailHolder.Email;

			// Account hold-off postponement (no persistent status, pure timer).
			if (email.SmtpStatus != EmailProtocolConnectionStatus.NEW &&
				email.SmtpStatus != EmailProtocolConnectionStatus.OK &&
				email.SmtpStatusTimestamp + FailedAccountPause > Now())
			{
				if (_logger.IsEnabled(LogLevel.Warning))
				{
					_logger.LogWarning("Send prepare for session {Key}: postponed, last SMTP status {SmtpStatus} at {SmtpStatusTimestamp:O}, pause until {PausedUntil:O}",
						session.Key, email.SmtpStatus, email.SmtpStatusTimestamp, email.SmtpStatusTimestamp + FailedAccountPause);
				}

				return EmailSendReadiness.Postponed;
			}

			// This is a server-wide check, separate from the per-account pause above. It is fed by
			// EnsureSmtpAsync, so one account's failed connection also postpones other accounts on
			// the same ServerKey.
			if (_serverStatusCache.IsUnavailable(session.ServerKey))
			{
				if (_logger.IsEnabled(LogLevel.Warning))
				{
					_logger.LogWarning("Send prepare for session {Key}: postponed, SMTP server {ServerKey} marked unavailable",
						session.Key, session.ServerKey);
				}

				return EmailSendReadiness.Postponed;
			}

			// The outcome is ignored. A broken IMAP connection still yields Ready, because SMTP
			// delivery does not depend on it.
			if (needImap)
			{
				// Collect (or refresh) the IMAP connection for this visit. Never a terminal failure.
			
				await EnsureImapAsync(session, ct).ConfigureAwait(false);
			}
			

			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Send prepare for session {Key}: ready (server={ServerKey}, imapNeeded={NeedImap}, imap={ImapStatus})",
					session.Key, session.ServerKey, needImap, session.Imap?.Status.ToString() ?? "none");
			}

			return EmailSendReadiness.Ready;
		}

		public async Task SendAsync(EmailSession session, EmailMessageSendData item, CancellationToken ct)
		{
			if (session == null)
				throw new ArgumentNullException(nameof(session));
			if (item == null)
				throw new ArgumentNullException(nameof(item));

			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Sending item {ItemId} via session {Key}: message={EmailMessageId}, type={Type}, status={Status}, smtp={SmtpStatus} (try {SmtpTryCount}), imap={ImapStatus} (try {ImapTryCount}), needImapSave={NeedImapSave}",
					item.Item.Id, session.Key, item.Item.EmailMessageId, item.Item.Type, item.Item.Status,
					item.Item.SmtpStatus, item.Item.SmtpTryCount, item.Item.ImapStatus, item.Item.ImapTryCount, item.Item.NeedImapSave);
			}

			// Clears the change flags so they reflect only what this visit did to the item.
			item.ResetStatusChanges();

			try
			{
				await SendSmtpAsync(session, item, ct).ConfigureAwait(false);
				await SaveToImapAsync(session, item, ct).ConfigureAwait(false);

				if (_logger.IsEnabled(LogLevel.Information))
				{
					_logger.LogInformation("Item {ItemId} processed: status={Status}, smtp={SmtpStatus} (try {SmtpTryCount}, error={SmtpError}), imap={ImapStatus} (try {ImapTryCount}, error={ImapError})",
						item.Item.Id, item.Item.Status, item.Item.SmtpStatus, item.Item.SmtpTryCount, item.Item.LastSmtpError ?? "-",
						item.Item.ImapStatus, item.Item.ImapTryCount, item.Item.LastImapError ?? "-");
				}
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				throw;
			}
			catch (Exception ex)
			{
				//  Last-resort guard. The send stages are expected to handle their failures and record the
				//  state themselves (SetSmtpStatus / SetImapStatus), so reaching this catch means an
				//  unexpected exception escaped a stage that could not record the failure. The item is
				//  NOT marked: it is left pending and will be retried on a later visit.
				_logger.LogError(ex, "Error sending email message {ItemId}", item.Item.Id);
			}
		}

		/// <summary>
		/// This stage runs at most once per visit. An item already delivered, or one that has used
		/// all its SMTP tries, is left unchanged.
		/// </summary>
		private async Task SendSmtpAsync(EmailSession session, EmailMessageSendData item, CancellationToken ct)
		{
			//  SMTP stage. Sending the MIME itself is retried up to MaxSmtpTryCount.
			if (item.Item.SmtpStatus == EmailMessageSmtpStatus.OK ||
				item.Item.SmtpTryCount >= _options.MaxSmtpTryCount)
			{
				if (_logger.IsEnabled(LogLevel.Information))
				{
					_logger.LogInformation("Item {ItemId}: SMTP skipped (smtp={SmtpStatus}, try {SmtpTryCount} of {MaxSmtpTryCount})",
						item.Item.Id, item.Item.SmtpStatus, item.Item.SmtpTryCount, _options.MaxSmtpTryCount);
				}
				return;
			}

			await EnsureSmtpAsync(session, ct).ConfigureAwait(false);

			// The try is counted before the connection check, so a failed connect also uses up one
			// of the MaxSmtpTryCount attempts.
			item.Item.SmtpTryCount++;
			item.SmtpStatusChanged = true;

			// An unusable connection marks the item ERROR without attempting the send, and the try
			// just counted stays spent.
			if (session.Smtp.Status != EmailProtocolConnectionStatus.OK)
			{
				item.SetSmtpStatus(Now(), EmailMessageSmtpStatus.ERROR, session.Smtp.StatusError);
				return;
			}

			// Runs after the connection check, so the MIME message and folder ids are built only
			// when a send will actually happen.
			await CompleteMimeMessageAsync(session, item, ct).ConfigureAwait(false);
			if (item.Item.Type == EmailMessageSendType.MIME && item.Item.EmailMessageId > 0)
			{
				//  A stored message is claimed for sending before the MIME goes out.
				ct.ThrowIfCancellationRequested();
				// Cancellation is checked before the claim, so a cancelled visit never claims a
				// message it will not send. A refused claim rolls back this visit's changes,
				// including the try count's changed flag.
				if (!_sendItemsRepository.TryStartSend(item.Item, null))
				{
					//  The attempt was cancelled or already taken: the states of this visit are not
					//  applied, the item waits for the next visit in its current state.
					item.ResetStatusChanges();

					if (_logger.IsEnabled(LogLevel.Information))
					{
						_logger.LogInformation("Item {ItemId}: SMTP skipped, send attempt was cancelled or already taken (message {EmailMessageId})",
							item.Item.Id, item.Item.EmailMessageId);
					}

					return;
				}

				// The NEW_SENDING state is recorded only after a successful claim, never for
				// raw-string items or items without a stored message id.
				item.SetStatus(Now(), EmailMessageSendState.NEW_SENDING, null);
			}


				try
				{
					await session.Smtp.SendAsync(item.MimeMessage, ct).ConfigureAwait(false);
					item.SetSmtpStatus(Now(), EmailMessageSmtpStatus.OK, null);
				}
				catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
				{
					//  ANY_ERROR for an unusable channel or a refused message, sender or recipient;
					//  MESSAGE_ERROR for other failures of a stored message, which returns to SENDING.
					bool unusableChannel = ex is MailKit.ServiceNotConnectedException ||
							ex is MailKit.ServiceNotAuthenticatedException ||
							ex is ArgumentException ||
							ex is InvalidOperationException ||
							(ex is SmtpCommandException sce && (
								sce.ErrorCode == SmtpErrorCode.MessageNotAccepted ||
								sce.ErrorCode == SmtpErrorCode.SenderNotAccepted ||
								sce.ErrorCode == SmtpErrorCode.RecipientNotAccepted)
							);


					// Only a stored message whose failure is not channel-related goes back to
					// SENDING with MESSAGE_ERROR.
					if (item.Item.Type == EmailMessageSendType.MIME && item.Item.EmailMessageId > 0 && !unusableChannel)
					{
						item.SetStatus(Now(), EmailMessageSendState.SENDING, null);
						item.SetSmtpStatus(Now(), EmailMessageSmtpStatus.MESSAGE_ERROR, ex.Message);
					}
					else
					{
						item.SetSmtpStatus(Now(), EmailMessageSmtpStatus.ANY_ERROR, ex.Message);
					}

					_logger.LogError(ex, "SMTP send failure for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
				}
			
		}

		private async Task SaveToImapAsync(EmailSession session, EmailMessageSendData item, CancellationToken ct)
		{
			// Items that need no Sent copy finish here. Delivery alone completes them, and a
			// failed delivery leaves the state untouched.
			if (!item.Item.NeedImapSave)
			{
				//  The send is complete when it was delivered to SMTP: the Sent copy is not needed.
				if (item.Item.SmtpStatus == EmailMessageSmtpStatus.OK)
					item.SetStatus(Now(), EmailMessageSendState.COMPLETED, null);
				return;
			}

			// The Sent copy is saved only after successful delivery, which may have happened on an
			// earlier visit, and only while IMAP tries remain.
			if (item.Item.SmtpStatus != EmailMessageSmtpStatus.OK ||
				item.Item.ImapStatus == EmailMessageImapStatus.OK ||
				item.Item.ImapTryCount >= _options.MaxImapTryCount)
				return;

			await EnsureImapAsync(session, ct).ConfigureAwait(false);

			if (session.Imap.Status != EmailProtocolConnectionStatus.OK)
			{
				item.SetImapStatus(Now(), EmailMessageImapStatus.ERROR, session.Imap.StatusError);
				return;
			}

			// The MIME message may be missing here when SMTP was skipped because delivery
			// succeeded on an earlier visit, so it is built again before the append.
			await CompleteMimeMessageAsync(session, item, ct).ConfigureAwait(false);
			await AppendToSentAsync(session, item, ct).ConfigureAwait(false);

			//  The saved Sent copy completes the send.
			if (item.Item.ImapStatus == EmailMessageImapStatus.OK)
				item.SetStatus(Now(), EmailMessageSendState.COMPLETED, null);
		}

		/// <summary>
		/// Makes sure the pooled account has a usable SMTP connection (reusing an idle one
		/// when possible) and the server status cache reflects the outcome.
		/// </summary>
		private async Task EnsureSmtpAsync(EmailSession session, CancellationToken ct)
		{

			await _sessionPool.EnsureConnectionsAsync(session, EmailSessionConnections.Smtp, ct).ConfigureAwait(false);

			// Any status other than ERROR counts as OK for the server cache, which clears an
			// earlier unavailable mark.
			_serverStatusCache.SetStatus(session.ServerKey,
				session.Smtp.Status == EmailProtocolConnectionStatus.ERROR ? ServerStatus.ERROR : ServerStatus.OK);
		}

		private Task EnsureImapAsync(EmailSession session, CancellationToken ct)
			=> _sessionPool.EnsureConnectionsAsync(session, EmailSessionConnections.Imap, ct);

		private async Task CompleteMimeMessageAsync(EmailSession session, EmailMessageSendData item, CancellationToken ct)
		{
			// The folder ids are copied on every call, even when the MIME message is already
			// built, so they follow the current session.
			item.SentFolderId = session.SentFolderId;
			item.OutboxFolderId = session.OutboxFolderId;
			item.SheduledFolderId = session.SheduledFolderId;

			if (item.MimeMessage != null)
				return;

			// With no stored message id, the MIME is parsed from the item's raw Message string,
			// and no reply threading is applied.
			if (!(item.Item.EmailMessageId > 0))
			{
				item.MimeMessage = _mimeMessageBuilder.StringToMessage(item.Item.Message);

				return;
			}

			item.MimeMessage = _mimeMessageBuilder.ToMimeMessage(item.EmailMessage);

			if (item.ReplyToMessage == null)
				return;

			// The reply's Message-Id is recorded before the best-effort read, so it is kept even
			// if reading the headers fails.
			item.References ??= new();
			item.References.Add(item.ReplyToMessage.MessageId);

			//  The references of the replied message are read best-effort: a failure is logged and
			//  the message is sent without them.
			try {
				await AddReferencesAsync(session, item, ct).ConfigureAwait(false);
			} catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested)) {
				_logger.LogWarning(ex, "Can not read references of reply-to message {MessageId}", item.ReplyToMessage.Id);
			}
		}

		private static async Task AddReferencesAsync(EmailSession session, EmailMessageSendData item, CancellationToken ct)
		{
			if (!string.IsNullOrEmpty(item.ReplyToMessage.MessageId))
			{
				item.MimeMessage.InReplyTo = item.ReplyToMessage.MessageId;
				item.MimeMessage.References.Add(item.ReplyToMessage.MessageId);
			}

			var folder = session.EmailFolders?.FirstOrDefault(f => f.Id == item.ReplyToMessage.FolderId);
			// With no matching folder or no IMAP connection, only the In-Reply-To/References from
			// the Message-Id are applied.
			if (folder == null || session.Imap == null)
				return;

			var imapFolder = session.Imap.GetFolder(folder.Path, ct);
			if (imapFolder == null)
				return;

			// The folder is opened read-only when needed, so reading the headers changes nothing
			// in the folder.
			if (!imapFolder.IsOpen)
				await imapFolder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);

			var headers = await imapFolder.GetHeadersAsync(new UniqueId((uint)item.ReplyToMessage.Uid), ct).ConfigureAwait(false);
			// Every non-empty References header of the replied message is added to both the MIME
			// message and the item's list.
			foreach (var header in headers.Where(h => h.Id == HeaderId.References))
			{
				if (!string.IsNullOrEmpty(header.Value))
				{
					item.MimeMessage.References.Add(header.Value);
					item.References.Add(header.Value);
				}
			}

			// Closes without expunging.
			await imapFolder.CloseAsync(false, ct).ConfigureAwait(false);
		}

		//  The Sent copy is appended through the send session. When the item has a draft in the
		//  account's Drafts folder, the draft is moved into Sent instead of an append, and the
		//  resulting uid and uidValidity are stored on the item.
		private async Task AppendToSentAsync(EmailSession session, EmailMessageSendData item, CancellationToken ct)
		{
			// A missing Sent folder is recorded as ANY_ERROR for the item, not as an account-level
			// failure.
			var sent = await session.GetSentFolderAsync(ct).ConfigureAwait(false);
			if (sent == null)
			{
				item.SetImapStatus(Now(), EmailMessageImapStatus.ANY_ERROR, "Sent folder not found");
				return;
			}

			// A draft is moved into Sent only when the item has a positive DraftsUid. If the move
			// is declined, the code falls through to a normal append.
			if (item.Item.DraftsUid > 0 && await TryMoveFromDraftsAsync(session, sent, item, ct).ConfigureAwait(false))
				return;

			try
			{
				// The copy is stored already flagged as Seen, so it does not show up as unread in
				// Sent.
				var appendResult = await sent.AppendAsync(FormatOptions.Default, item.MimeMessage, MessageFlags.Seen, ct).ConfigureAwait(false);

				// A server may return no uid for the append, and that is recorded as a failure.
				if (appendResult.HasValue)
				{
					item.Item.Uid = appendResult.Value.Id;
					item.Item.UidValidity = appendResult.Value.Validity;
					item.SetImapStatus(Now(), EmailMessageImapStatus.OK, null);
				}
				else
				{
					item.SetImapStatus(Now(), EmailMessageImapStatus.ANY_ERROR, "Send.Append return null");
				}
			}
			catch (MailKit.ServiceNotConnectedException ex)
			{
				//  The IMAP connection broke (closed by the server, dropped by the network): record it on
				//  the account, the item stays pending for a retry.
				_logger.LogError(ex, "Failed to append message for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
				// Besides failing the item, this marks the account's IMAP send status ERROR, so a
				// lost connection is visible at account level.
				session.UserEmailHolder.SetImapSendStatus(EmailProtocolConnectionStatus.ERROR, Now(), ImapConnection.DescribeError("IMAP connection lost while saving the message to Sent", ex));
				item.SetImapStatus(Now(), EmailMessageImapStatus.ANY_ERROR, ex.Message);
			}
			catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
			{
				_logger.LogError(ex, "Failed to append message for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
				item.SetImapStatus(Now(), EmailMessageImapStatus.ANY_ERROR, ex.Message);
			}
		}

		//  Moves the item's draft from the account's Drafts folder into Sent instead of an append.
		//  Returns false — so an append is done instead — when the Drafts folder is not found, the
		//  move returns no uid, or the move fails.
		private async Task<bool> TryMoveFromDraftsAsync(EmailSession session, MailKit.IMailFolder sent, EmailMessageSendData item, CancellationToken ct)
		{
			try
			{
				var drafts = await session.GetDraftsFolderForWriteAsync(ct).ConfigureAwait(false);
				if (drafts == null)
					return false;

				// DraftsUid is known to be positive here and is cast to the uint that IMAP uids
				// use.
				var moveResult = await drafts.MoveToAsync(new MailKit.UniqueId((uint)item.Item.DraftsUid), sent, ct).ConfigureAwait(false);
				if (!moveResult.HasValue)
					return false;

				item.Item.Uid = moveResult.Value.Id;
				item.Item.UidValidity = moveResult.Value.Validity;
				item.SetImapStatus(Now(), EmailMessageImapStatus.OK, null);

				return true;
			}
			catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
			{
				_logger.LogError(ex, "Failed to move message for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
				return false;
			}
		}

		/// <summary>
		/// All status timestamps are UTC, which keeps them comparable with SmtpStatusTimestamp in
		/// the pause check.
		/// </summary>
		private DateTime Now() => _clock.UtcNow.UtcDateTime;
	}
}
