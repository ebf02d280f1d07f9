/*
 * Syncs an IMAP mailbox one folder per work item. Load opens a fetch session on the current
 * session's IMAP client and queues the folders chosen by the subclass's SelectFolders. Each
 * ExecuteWorkItem dequeues one folder and syncs it. Complete finishes the fetch session and
 * disposes it, and Suspend disposes it only when CloseOnSuspend is true. A failure to open the
 * mailbox, or a failed folder sync, ends the task instead of retrying it. IsComplete stays false
 * while folders remain queued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails.Tasks
{
	/// <summary>
	/// Фоновая задача синхронизации почтового ящика.
	///  Выбранные папки ставятся в очередь FIFO, за один рабочий шаг
	///  синхронизируется одна папка.
	/// </summary>
	public abstract class EmailMailboxSyncTask : EmailTask
	{
		private readonly EmailTaskDependencies _dependencies;
		/// <summary>
		/// Null whenever no fetch session is open: before loading, after a failure, after Complete,
		/// or after a suspend that closes it.
		/// </summary>
		private IEmailMailboxFetchSession _session;
		/// <summary>
		/// The IMAP client that _session was opened on. Load compares it with the current client to
		/// notice a reconnect.
		/// </summary>
		private MailKit.Net.Imap.ImapClient _client;
		private Queue<EmailFolder> _folders;
		private bool _loaded;

		/// <summary>Закрывать ли фетч-сессию при приостановке задачи.</summary>
		protected abstract bool CloseOnSuspend { get; }

		/// <summary>Сессия приложения, которой принадлежит задача.</summary>
		public EmailSession Session { get; set; }

		protected EmailMailboxSyncTask(EmailTaskType type, long userEmailId, EmailTaskDependencies dependencies, EmailSession session)
			: base(type, userEmailId)
		{
			Session = session;
			_dependencies = dependencies;
		}

		/// <summary>
		/// Синхронная загрузка задачи.
		/// </summary>
		public override Task Load()
		{
			LoadCore();
			return Task.CompletedTask;
		}

		private void LoadCore()
		{
			// Load runs on every quantum; after the first call it only moves the fetch session onto
			// the IMAP client of the current session when that client has changed, keeping the
			// folders still queued.
			if (_loaded)
			{
				var client = Session?.Imap?.Client;
				if (_session != null && client != _client)
				{
					// The old fetch session is finished and disposed before a new one is opened.
					// The discarded Task is already completed because Complete runs synchronously.
					// If the new client is null, _session stays null and the next ExecuteWorkItem
					// ends the task.
					_ = Complete();
					_session = client == null ? null : _dependencies.FetchService.OpenMailboxSession(UserEmailId, client);
					_client = client;
				}
				return;
			}
			_loaded = true;
			// _loaded is set before these checks, so every early exit below is final and later
			// Load calls do not repeat it.
			if (_dependencies == null || UserEmailId <= 0)
			{
				IsComplete = true;
				return;
			}
			try
			{
				var imap = Session?.Imap;
				if (imap?.Client == null)
				{
					_dependencies.Logger?.LogWarning("Email {Type} task: mailbox {UserEmailId} has no IMAP client (session={HasSession}, status={Status})", Type, UserEmailId, Session != null, imap?.Status.ToString() ?? "none");
					IsComplete = true;
					return;
				}
				_session = _dependencies.FetchService.OpenMailboxSession(UserEmailId, imap.Client);
				_client = imap.Client;
				if (_session == null)
				{
					_dependencies.Logger?.LogWarning("Email {Type} task: mailbox {UserEmailId} can not be opened for sync (mailbox not found or not IMAP)", Type, UserEmailId);
					IsComplete = true;
					return;
				}
				_folders = new Queue<EmailFolder>(SelectFolders(_session));
				// An empty selection completes the task right away, so no folder is synced.
				IsComplete = _folders.Count == 0;
				if (_dependencies.Logger?.IsEnabled(LogLevel.Information) == true)
				{
					_dependencies.Logger.LogInformation("Email {Type} task: mailbox {UserEmailId} opened, folders to sync [{Folders}]", Type, UserEmailId, string.Join(",", _folders.Select(f => $"{f.Id}:{f.Path ?? f.Name}")));
				}
			}
			catch (Exception ex)
			{
				_dependencies.Logger?.LogError(ex, "Email {Type} task: mailbox {UserEmailId} can not be opened: {Message}", Type, UserEmailId, ex.Message);
				// Disposes a fetch session that may already have been opened before the exception.
				CloseSession();
				IsComplete = true;
			}
		}

		/// <summary>Выделяет синхронизируемые папки ящика.</summary>
		protected abstract IEnumerable<EmailFolder> SelectFolders(IEmailMailboxFetchSession session);

		public override Task ExecuteWorkItem(DateTime deadline)
		{
			// This covers a session that was closed by a failure or by Suspend, as well as a Load
			// that never opened one.
			if (_session == null || _folders == null || _folders.Count == 0)
			{
				IsComplete = true;
				return Task.CompletedTask;
			}
			// The folder is removed before it is synced, so a folder whose sync throws is not
			// retried.
			var folder = _folders.Dequeue();
			var sw = Stopwatch.StartNew();
			try
			{
				_session.SyncFolder(folder);
				if (_dependencies.Logger?.IsEnabled(LogLevel.Information) == true)
				{
					_dependencies.Logger.LogInformation("Email {Type} task: mailbox {UserEmailId} folder {FolderId} ({FolderPath}) synced in {ElapsedMs} ms, {Left} folders left", Type, UserEmailId, folder.Id, folder.Path ?? folder.Name, sw.ElapsedMilliseconds, _folders.Count);
				}
			}
			catch (Exception ex)
			{
				_dependencies.Logger?.LogError(ex, "Email {Type} task: mailbox {UserEmailId} folder {FolderId} failed: {Message}", Type, UserEmailId, folder.Id, ex.Message);
				// Без открытой сессии остальные папки бессмысленны: задача завершается.
				_folders.Clear();
				CloseSession();
			}
			// For example, with 3 folders queued, a successful item leaves 2 and the task stays
			// incomplete. A failure clears the queue and completes the task.
			IsComplete = _folders.Count == 0;
			return Task.CompletedTask;
		}

		public override Task Complete()
		{
			try
			{
				_session?.Complete();
			}
			catch (Exception ex)
			{
				_dependencies?.Logger?.LogError(ex, "Email {Type} task: mailbox {UserEmailId} completion failed: {Message}", Type, UserEmailId, ex.Message);
			}
			finally
			{
				// Runs even when Complete on the session throws, so the session is always disposed
				// and set to null.
				CloseSession();
			}
			return Task.CompletedTask;
		}

		public override Task Suspend()
		{
			if (CloseOnSuspend)
			{
				// Load only replaces a session that already exists. A session closed here is
				// therefore not reopened, and the next ExecuteWorkItem finds it null and completes
				// the task.
				CloseSession();
			}
			return Task.CompletedTask;
		}

		private void CloseSession()
		{
			// Setting the field to null after disposal lets repeated calls from Complete, Suspend
			// and the error paths skip disposal.
			_session?.Dispose();
			_session = null;
		}
	}
}
