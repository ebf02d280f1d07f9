/*
 * Keeps stored mail folder rows for each mailbox and, for IMAP mailboxes, reconciles them with the
 * server's folder tree through MailKit. Public methods check the caller's rights through the
 * user-email service. They then either change rows directly or change the server folder first and
 * resync the whole mailbox with SyncImapFolders. That sync reads both trees, binds rows to server
 * folders by UidValidity or path, deletes unbound rows and saves new or changed ones. Reads go
 * through GetSharedEmailFolders, which may start a first sync and creates local-only rows. Caches,
 * per-mailbox locks and one-time migration sets live in instance fields shared by calls on the
 * same instance.
 */
using System.Text;
using MailKit;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Files;
using MailKit.Net.Imap;
using MailKit.Search;

namespace Storage.Server.Services.Impl.Emails
{
	/// <summary>
	/// Caches, lock objects and migration state are instance fields, so they last only as long as
	/// the same instance is reused; Dispose releases only the memory cache.
	/// </summary>
	public sealed class EmailFolderService : IEmailFolderService, IDisposable
	{
		private readonly IAccessRightsService _accessRightsService;
		private readonly IUserEmailRepository _userEmailRepository;
		private readonly IScheduleRefreshEmailFolder _scheduleRefreshEmailFolder;
		private readonly IUserEmailSettingsRepository _userEmailSettingsRepository;
		private readonly IImapServiceProvider _imapServiceProvider;
		private readonly IEmailFolderRepository _emailFolderRepository;
		private readonly ILogger _logger;
		private readonly ISessionProvider _sessionProvider;
		private readonly IEmailMessageRepository _emailMessageRepository;
		private readonly IFileService _fileService;
		private readonly IUserEmailService _userEmailService;
		private readonly EmailFolderDeleteScheduler _deleteScheduler;
		/// <summary>
		/// Folder lists per mailbox id, filled by GetSpecialFolder. The entry is replaced with a
		/// fresh repository read when a local folder is created for a mailbox that is already
		/// cached, and when GetOrCreateTemplatesFolder runs. Nothing in this class clears it.
		/// </summary>
		private readonly Cache<long, List<EmailFolder>> _cacheFoldersByEmailId = new(60);
		/// <summary>
		/// Root folder lists per user id, written by GetFoldersTree. UpdateStatus patches entries
		/// in place and CheckRights reads it as a last fallback. Deletions, moves and the templates
		/// path clear it for every user at once.
		/// </summary>
		private readonly Cache<long, List<EmailFolder>> _cacheFolders = new(10);
		/// <summary>
		/// Serves both as the monitor for lock statements and as an expiring set of mailbox ids
		/// whose folders are being, or were just, refreshed. Entries carry an absolute expiry, so a
		/// key frees itself without an explicit removal.
		/// </summary>
		private readonly MemoryCache _mailBoxesLocks = new(new MemoryCacheOptions());
		/// <summary>
		/// Per-mailbox lock for GetOrCreateTemplatesFolder, so two callers for the same mailbox
		/// cannot both find no template folder and each create one.
		/// </summary>
		private readonly KeyedLock<long> _templatesFolderLocks = new KeyedLock<long>();
		/// <summary>
		/// Guards the two sets below. A mailbox id sits in the running set while its
		/// Outbox-to-Scheduled move is in progress and moves to the completed set after success, so
		/// the move succeeds at most once per mailbox for the lifetime of this instance.
		/// </summary>
		private readonly object _legacyScheduledMigrationLock = new();
		private readonly HashSet<long> _legacyScheduledMigrationCompleted = new();
		private readonly HashSet<long> _legacyScheduledMigrationRunning = new();
		private bool _isDispose;

		/// <summary>
		/// Footer appended to a generated default signature, chosen by the user's culture in
		/// SetDefault. Indexing with CultureConst.Default throws KeyNotFoundException unless that
		/// constant equals one of these three keys.
		/// </summary>
		private static readonly IReadOnlyDictionary<string, string> SentFromTexts =
			new Dictionary<string, string>
			{
				[CultureConst.Ru] = "Отправлено с WELMEVIO-Почты",
				[CultureConst.En] = "Sent from TORTELIO-Mail",
				[CultureConst.Th] = "ส่งจาก TORTELIO-Mail"
			};

		public EmailFolderService(IAccessRightsService accessRightsService,
			IUserEmailRepository userEmailRepository, IScheduleRefreshEmailFolder scheduleRefreshEmailFolder,
			IUserEmailSettingsRepository userEmailSettingsRepository, IImapServiceProvider imapServiceProvider,
			IEmailFolderRepository emailFolderRepository,
			ILoggerFactory loggerFactory, ISessionProvider sessionProvider, IEmailMessageRepository emailMessageRepository,
			IFileService fileService, IUserEmailService userEmailService,
			EmailFolderDeleteScheduler deleteScheduler)
		{
			// Registers the code-page encodings process-wide, so Encoding.GetEncoding can resolve
			// the legacy charsets that mail headers and bodies may declare; .NET Core and later
			// ship without them.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			_accessRightsService = accessRightsService;
			_userEmailRepository = userEmailRepository;
			_scheduleRefreshEmailFolder = scheduleRefreshEmailFolder;
			_userEmailSettingsRepository = userEmailSettingsRepository;
			_imapServiceProvider = imapServiceProvider;
			_emailFolderRepository = emailFolderRepository;
			_sessionProvider = sessionProvider;
			_emailMessageRepository = emailMessageRepository;
			_fileService = fileService;
			_userEmailService = userEmailService;
			_deleteScheduler = deleteScheduler;
			_logger = loggerFactory.CreateLogger<EmailFolderService>();
		}

		/// <summary>
		/// Renames only when the new name differs by ordinal comparison, so a case-only change
		/// still counts. For an IMAP mailbox the server folder is renamed first, and a full sync
		/// then writes the new name and path into the row; other mailboxes just save the name. The
		/// rebuilt tree is returned in every case, which also refreshes the user's root cache.
		/// </summary>
		public List<EmailFolder> Rename(long folderId, string name, User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			using var sessionContext = _sessionProvider.Get(null);
			var emailFolder = _emailFolderRepository.GetById(folderId, sessionContext);
			if (emailFolder == null)
			{
				// A missing folder is reported as Forbidden, not as not-found.
				throw new ApiException(ExceptionStatus.Forbidden, $"Folder {folderId} not found");
			}

			if (!emailFolder.Name.Equals(name, StringComparison.Ordinal))
			{
				var userEmail = _userEmailRepository.GetById(emailFolder.UserEmailId, sessionContext);
				if (userEmail == null)
				{
					throw new ApiException(ExceptionStatus.Forbidden,
						$"Email {emailFolder.UserEmailId} not found");
				}

				// Write access is checked only when a rename is actually needed; an unchanged name
				// skips the check and goes straight to returning the tree.
				if (!_userEmailService.HasRightsToEmail(userEmail, user, AccessType.Write))
				{
					throw new ApiException(ExceptionStatus.Forbidden,
						$"User {user.Id} do not have right for rename folder {emailFolder.UserEmailId}");
				}

				if (userEmail.IsImap())
				{
					RenameImapFolder(user, userEmail, emailFolder, name, sessionContext);
				}
				else
				{
					emailFolder.Name = name;
					_emailFolderRepository.Save(emailFolder, sessionContext);
				}
			}

			return GetFoldersTree(user);
		}

		public void UpdateStatus(long folderId, EmailFolderStatus status, User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			// Statuses for which IsDeleting is true are refused here, before any rights check or
			// write.
			if (status.IsDeleting())
			{
				throw new ApiException(ExceptionStatus.EmailFolderProhibitedStatus,
					$"Folder status {status} can not be set by client");
			}

			// Rights are checked with the default access type, and a missing folder throws before
			// the status is written.
			CheckRights(folderId, user);

			_emailFolderRepository.UpdateStatus(folderId, status);
			// Only the cached root list for this user is searched, so a nested folder's cached
			// copy is not patched. A user with no cached tree skips this step through the
			// null-conditional.
			var folder = _cacheFolders[user.Id]?.FirstOrDefault(x => x.Id == folderId);
			if (folder != null)
			{
				folder.Status = status;
			}
		}

		/// <summary>
		/// Builds the flat id-to-folder map behind the tree and lookup methods. For each mailbox
		/// shared with the user it may run a first IMAP sync, makes sure local-only rows exist and
		/// replaces system folder names through ChangeName. It throws the integration-required
		/// error when the user has no shared mailbox.
		/// </summary>
		private Dictionary<long, EmailFolder> GetSharedEmailFolders(User user)
		{
			var sharedEmails = _userEmailService.GetSharedEmails(user);
			if (!sharedEmails.FastAny())
			{
				throw new ApiException(ExceptionStatus.EmailFolderRequireIntegrateWithEmailServer, 55004,
					$"Please setup integration with email server {user.Id};{user.Email}");
			}

			var dictionary = new Dictionary<long, EmailFolder>();
			foreach (var userEmail in sharedEmails)
			{
				// Only Junk is ever recorded here, so this set keeps the first Junk folder of a
				// mailbox and drops later ones; other types may repeat.
				var types = new HashSet<EmailFolderType>();
				var folders = _emailFolderRepository.GetByEmailId(userEmail.Id);
				var registry = new RefreshEmailFoldersMessage { User = user, EmailId = userEmail.Id };
				// Mailboxes whose IMAP login is blocked are neither registered for periodic
				// refresh nor synced now; their stored folders are still returned.
				var isAuthBlocked = userEmail.ImapAuthBlocked;
				if (!isAuthBlocked)
				{
					_scheduleRefreshEmailFolder.Register(registry); // start register refresh group
				}

				// Syncs now when an IMAP mailbox has no folder besides the local-only types, or a
				// non-IMAP mailbox has no folders at all. For example, IMAP rows of only Outbox
				// and Scheduled count as empty and trigger a load from the server.
				if ((userEmail.IsImap() ? !folders.Any(x => !IsLocalFolder(x)) : folders.Count == 0) &&
				    !isAuthBlocked)
				{
					try
					{
						RefreshMailBoxFolders(user, userEmail);
					}
					catch (Exception ex) when (ex is not OperationCanceledException)
					{
						_logger.LogWarning(ex,
							"Can not load IMAP folders for mailbox {EmailId} ({Email}), user {UserId}: {Message}",
							userEmail.Id, userEmail.Email, user.Id, ex.Message);
					}

					// Read again because the sync saved new rows, which the earlier list does not
					// contain.
					folders = _emailFolderRepository.GetByEmailId(userEmail.Id);
				}

				// Runs for every mailbox, auth-blocked ones included, and appends any created rows
				// to the list iterated below.
				EnsureLocalFolders(folders, userEmail);

				foreach (var folder in folders)
				{
					// Spoofing folders never enter the map.
					if (types.Contains(folder.Type) || folder.Type == EmailFolderType.Spoofing)
					{
						continue;
					}

					if (folder.Type == EmailFolderType.Junk)
					{
						types.Add(EmailFolderType.Junk);
					}

					// Keyed by folder id, so folders of all shared mailboxes share one map;
					// ChangeName then alters the display name on the same object the map holds.
					dictionary[folder.Id] = folder;
					ChangeName(folder);
				}
			}

			return dictionary;
		}

		/// <summary>
		/// Refresh mailboxes from IMAP server.
		/// </summary>
		/// <param name="user">User from whome ask account</param>
		public void RefreshImapFolders(User user, UserEmail mailBox, ImapClient client,
			ISessionContext session = null)
		{
			ArgumentNullException.ThrowIfNull(mailBox);
			ArgumentNullException.ThrowIfNull(client);
			SyncImapFolders(user, mailBox, client, session);
		}

		/// <summary>
		/// Refresh mailboxes from IMAP server.
		/// </summary>
		/// <param name="user">User from whome ask account</param>
		private void RefreshMailBoxFolders(User user, UserEmail email, ImapClient? client = null)
		{
			// The check and the insert happen under one monitor, so of two threads arriving
			// together only one proceeds; the other returns without syncing.
			lock (_mailBoxesLocks)
			{
				if (_mailBoxesLocks.TryGetValue(email.Id, out _))
				{
					// already being refreshed
					return;
				}

				// The five-minute expiry bounds how long this key can block other refreshes of the
				// mailbox while this one runs.
				_mailBoxesLocks.Set(email.Id, email.Email, TimeSpan.FromMinutes(5));
			}

			var useProvidedClient = client != null;
			var mailClient = default(ImapClient);
			try
			{
				// A caller-supplied client is reused; otherwise a client is obtained for the
				// mailbox and owned by this method.
				mailClient = client ?? _imapServiceProvider.GetClient(email);
				if (mailClient == null)
				{
					throw new InvalidOperationException(
						$"UserId:{user.Id}. imapClient is null email:{email.Email};serverId:{email.EmailServer?.Id}");
				}

				using var session = _sessionProvider.Get(null);
				SyncImapFolders(user, email, mailClient, session);
			}
			finally
			{
				// Only the client obtained here is disposed; a caller's client stays open for its
				// further use.
				if (!useProvidedClient)
				{
					mailClient?.Dispose();
				}

				// Until the shortened entry expires, calls for this mailbox still hit the early
				// return above, so a new refresh cannot start within 30 seconds of the previous
				// one ending.
				lock (_mailBoxesLocks)
				{
					_mailBoxesLocks.Set(email.Id, email.Email,
						TimeSpan.FromSeconds(30)); // replace for less time, so that another thread can start
				}
			}
		}

		public void Delete(EmailFolder folder)
		{
			_imapServiceProvider.Delete(folder);
		}

		/// <summary>
		/// Deletes a user-created folder and everything under it. With the delete scheduler enabled
		/// the work is handed off and true is returned at once. Otherwise server folders,
		/// attachment files, messages and folder rows are removed here in that order. Returns false
		/// for system folders; throws when the folder or mailbox is missing, or when the caller is
		/// neither the owner nor holds Delete rights.
		/// </summary>
		public bool Delete(long id, User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			using var session = _sessionProvider.Get(null);
			var folder = _emailFolderRepository.GetById(id, session);
			if (folder == null)
			{
				throw new ApiException(ExceptionStatus.EmailFolderNotFound, $"folder {id} not found");
			}

			if (folder.Type != EmailFolderType.UserFolder)
			{
				// System folders cannot be deleted
				return false;
			}

			var userEmail = _userEmailRepository.GetById(folder.UserEmailId, session);
			if (userEmail == null)
			{
				throw new ApiException(ExceptionStatus.EmailFolderNotFound, $"email {folder.UserEmailId} not found");
			}

			// The mailbox owner passes without a rights lookup; anyone else needs Delete on the
			// mailbox entity.
			if (user.Id != userEmail.UserId &&
			    !_accessRightsService.HasRights(userEmail.Id, user, EntityTypes.UserEmail, AccessType.Delete))
			{
				throw new ApiException(ExceptionStatus.Forbidden,
					$"user {userEmail.UserId} do not have rights for delete folder {id}");
			}

			if (_deleteScheduler.IsEnabled)
			{
				_deleteScheduler.ScheduleUserDelete(folder, session);
				ClearCache();
				return true;
			}

			// Descendants come from the folders returned for the calling user's id, in
			// child-before-parent order, and the folder itself is appended last. For A (id 1)
			// containing B (2) containing C (3), the list is C, B, A, so IMAP deletes run deepest
			// first.
			var deleteFolders = GetChildrenFolders(id, user);
			deleteFolders.Add(folder);
			var folderIds = deleteFolders.Select(c => c.Id).ToList();

			if (userEmail.IsImap())
			{
				// Each server folder is deleted by its stored Path through a client opened for
				// that one call.
				foreach (var folderDelete in deleteFolders)
				{
					DeleteImapFolder(userEmail, folderDelete);
				}
			}

			var messageIds = _emailMessageRepository.GetIds(new GetEmailMessageRequest
			{
				FolderIds = folderIds,
				Size = 10000000
			});

			if (messageIds.FastAny())
			{
				// Attachment file ids are read while the message rows still exist; the files go
				// first, then the messages, then the folder rows.
				var fileIds = _emailMessageRepository.GetEmailMessageAttachments(messageIds)
					.Where(a => a.FileId.HasValue)
					.Select(x => x.FileId.Value)
					.ToList();
				// cascade delete mail attached files
				if (fileIds.FastAny())
				{
					_fileService.Delete(fileIds);
				}

				_emailMessageRepository.Delete(messageIds);
			}

			// Rows are deleted one by one in the same child-first order.
			foreach (var idFld in folderIds)
			{
				_emailFolderRepository.Delete(idFld);

				_logger.LogWarning("Fetch Delete folder {IdFld}", idFld);
			}

			// Only the per-user root cache is cleared; the per-mailbox cache keeps its lists.
			ClearCache();
			return true;
		}

		private void Delete(long folderId)
		{
			_imapServiceProvider.Delete(folderId);
		}

		/// <summary>
		/// Removes stored folder rows of one mailbox; SyncImapFolders calls it for rows that lost
		/// their server folder. An empty array does nothing.
		/// </summary>
		public void DeleteLocal(long[] folderIds, ISessionContext session)
		{
			ArgumentNullException.ThrowIfNull(folderIds);
			if (folderIds.Length == 0)
			{
				return;
			}

			if (_deleteScheduler.IsEnabled)
			{
				// The mailbox is taken from the first id alone, so all ids must belong to one
				// mailbox, as they do in each call from SyncImapFolders. If that first row is
				// gone, nothing is scheduled and nothing is deleted.
				var userEmailId = _emailFolderRepository.GetById(folderIds[0], session)?.UserEmailId;
				if (userEmailId.HasValue)
				{
					_deleteScheduler.ScheduleHardDelete(userEmailId.Value, folderIds, session);
					ClearCache();
				}

				return;
			}

			// Without the scheduler each id goes to the provider's delete by id, one at a time,
			// and the caches are left as they are.
			foreach (var pair in folderIds)
			{
				Delete(pair);
			}
		}

		/// <summary>
		/// Get email folders structured as a tree.
		/// </summary>
		public List<EmailFolder> GetFoldersTree(User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			var list = GetSharedEmailFolders(user);

			foreach (var folder in list.Values)
			{
				// A folder whose parent is not in the map, such as a child of a dropped Junk
				// duplicate or of a Spoofing folder, is promoted to a root by clearing ParentId on
				// the object itself.
				if (folder.ParentId != null && list.TryGetValue(folder.ParentId.Value, out var value))
				{
					value.Children.Add(folder);
				}
				else
				{
					folder.ParentId = null;
				}
			}

			// Roots sort by the string Type_Name, so order follows the enum member names
			// alphabetically and then the display name; for example Inbox_inbox comes before
			// Sent_sent.
			var roots = list.Values.Where(p => !p.ParentId.HasValue).OrderBy(x => $"{x.Type}_{x.Name}").ToList();

			// setting cache
			_cacheFolders[user.Id] = roots;
			return roots;
		}

		/// <summary>
		/// Resolves through the full shared-folder load, so the folder must belong to a mailbox
		/// shared with the user and not be filtered out as Spoofing or a second Junk; that load can
		/// itself start an IMAP sync.
		/// </summary>
		public EmailFolder GetEmailFolder(long id, User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			var folder = GetEmailFolderTry(id, user);
			if (folder != null)
			{
				return folder;
			}

			throw new ApiException(ExceptionStatus.EmailFolderNotFound, 54012,
				$"Folder not found {id}; userId:{user.Id}");
		}

		private EmailFolder GetEmailFolderTry(long id, User user)
		{
			var list = GetSharedEmailFolders(user);
			return list.TryGetValue(id, out var value) ? value : null;
		}

		private void ClearCache()
		{
			_cacheFolders.Clear();
		}

		public EmailFolder CheckRights(long folderId, User user, AccessType accessType = AccessType.None)
		{
			ArgumentNullException.ThrowIfNull(user);
			// The row is looked up directly first. Only when the repository has none does the
			// method fall back to the shared-folder load and then the cached tree, throwing
			// not-found if all three miss.
			var folder = _emailFolderRepository.GetById(folderId);
			if (folder is null)
			{
				folder = GetEmailFolderTry(folderId, user) ?? GetCachedFolder(folderId, user);

				if (folder is null)
				{
					throw new ApiException(ExceptionStatus.EmailFolderNotFound, $"Folder not found {folderId}");
				}
			}

			// The folder's owner passes without a lookup; otherwise the user-email service decides
			// with the requested access type, which defaults to None.
			if (user.Id != folder.OwnerId &&
			    !_userEmailService.HasRightsToEmail(folder.UserEmailId, user, accessType))
			{
				throw new ApiException(ExceptionStatus.Forbidden,
					$"User {user.Id} does not have access rights to email folder {folderId}");
			}

			return folder;
		}

		private EmailFolder GetCachedFolder(long folderId, User user)
		{
			var folders = _cacheFolders[user.Id];
			if (folders is null)
			{
				return null;
			}

			return FindFolder(folders, folderId);
		}

		/// <summary>
		/// Iterative depth-first search over the cached tree. Roots and children are pushed in
		/// reverse so they pop in list order, matching a recursive pre-order walk; the visited set
		/// keeps a folder reachable twice, or through a cycle, from being searched again.
		/// </summary>
		private static EmailFolder FindFolder(List<EmailFolder> folders, long folderId)
		{
			if (folders is null)
			{
				return null;
			}

			var visitedIds = new HashSet<long>();
			var stack = new Stack<EmailFolder>();
			for (int i = folders.Count - 1; i >= 0; i--)
			{
				stack.Push(folders[i]);
			}

			while (stack.Count > 0)
			{
				var folder = stack.Pop();
				if (!visitedIds.Add(folder.Id))
				{
					continue;
				}

				// A match must also have a visible status; a hidden folder with the right id is
				// passed over and the search continues, returning null unless the id occurs again
				// in the tree.
				if (folder.Id == folderId && folder.Status.IsVisible())
				{
					return folder;
				}

				if (folder.Children is null)
				{
					continue;
				}

				for (int i = folder.Children.Count - 1; i >= 0; i--)
				{
					var child = folder.Children[i];
					if (!visitedIds.Contains(child.Id))
					{
						stack.Push(child);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Same checks as CheckRights but against the repository row only; a missing folder and
		/// denied access both yield null, and only a null user throws.
		/// </summary>
		public EmailFolder GetFolderWithRights(long folderId, User user, AccessType accessType = AccessType.None)
		{
			if (user == null)
			{
				throw new ApiException(ExceptionStatus.Forbidden);
			}

			var folder = _emailFolderRepository.GetById(folderId);
			if (folder == null)
			{
				return null;
			}

			if (user.Id != folder.OwnerId &&
			    !_userEmailService.HasRightsToEmail(folder.UserEmailId, user, accessType))
			{
				return null;
			}

			return folder;
		}


		public List<EmailFolder> GetEmailFolders(EmailFolderType type, User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			var folders = GetSharedEmailFolders(user);
			// Filters the shared-folder map by type, so Spoofing is never returned and at most one
			// Junk per mailbox.
			return folders.Values.Where(x => x.Type == type).ToList();
		}

		private List<EmailFolder> GetChildrenFolders(long parentId, User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			// Children are searched among the folders returned for the given user's id; root rows
			// are dropped first because they cannot be anyone's child.
			var folders = _emailFolderRepository.GetByUserId(user.Id).Where(x => x.ParentId != null).ToList();
			return FillChildren(parentId, folders);
		}

		/// <summary>
		/// Recursive post-order collection of all descendants of parentId: each child's own
		/// descendants are added before the child. Every level rescans the whole list, and
		/// termination relies on the ParentId links having no cycle, which MoveFolder keeps by
		/// refusing moves into a folder's own subtree.
		/// </summary>
		private static List<EmailFolder> FillChildren(long parentId, List<EmailFolder> folders)
		{
			var result = new List<EmailFolder>();
			foreach (var folder in folders.Where(folder => folder.ParentId == parentId))
			{
				var children = FillChildren(folder.Id, folders);
				result.AddRange(children);
				result.Add(folder);
			}

			return result;
		}

		/// <summary>
		/// Unlike the shared variant, it reads only mailboxes and folders stored under the user's
		/// own id. It triggers no sync, creates no local folders and keeps duplicate Junk folders;
		/// only Spoofing is dropped.
		/// </summary>
		public Dictionary<long, EmailFolder> GetEmailFolders(User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			var emails = _userEmailRepository.GetByUserId(user.Id);
			if (!emails.FastAny())
			{
				throw new ApiException(ExceptionStatus.EmailFolderRequireIntegrateWithEmailServer, 55004,
					$"Please setup integration with email server {user.Id};{user.Email}");
			}

			var folders = _emailFolderRepository.GetByUserId(user.Id)
				.Where(x => x.Type != EmailFolderType.Spoofing).ToDictionary(x => x.Id, x => x);

			foreach (var folder in folders.Values)
			{
				ChangeName(folder);
			}

			return folders;
		}

		/// <summary>
		/// Replaces display names of system folders in memory. The listed types get their enum name
		/// run through ToLowerInvariantLocal, while Drafts and Template get fixed labels. User
		/// folders and namespace folders keep their server names.
		/// </summary>
		private static void ChangeName(EmailFolder emailFolder)
		{
			switch (emailFolder.Type)
			{
				case EmailFolderType.Trash:
				case EmailFolderType.Outbox:
				case EmailFolderType.Spam:
				case EmailFolderType.Junk:
				case EmailFolderType.Sent:
				case EmailFolderType.Inbox:
				case EmailFolderType.Archive:
				case EmailFolderType.Snoozed:
				case EmailFolderType.Scheduled:
					emailFolder.Name = emailFolder.Type.ToString().ToLowerInvariantLocal();
					break;
				case EmailFolderType.Drafts:
					emailFolder.Name = "drafts";
					break;
				case EmailFolderType.Template:
					emailFolder.Name = "Шаблоны";
					break;
				default:
					return;
			}
		}

		private void EnsureLocalFolders(List<EmailFolder> folders, UserEmail userEmail)
		{
			// Outbox and Scheduled are ensured for every mailbox kind; each created row is
			// appended to the list the caller is about to iterate.
			var outboxFolder = EnsureLocalFolder(folders, userEmail, EmailFolderType.Outbox);
			if (!userEmail.IsImap())
			{
				// Mirror existing IMAP behavior: only IMAP sync creates/updates template mirrors.
				EnsureLocalFolder(folders, userEmail, EmailFolderType.Template);
			}

			var scheduledFolder = EnsureLocalFolder(folders, userEmail, EmailFolderType.Scheduled);
			// Runs the one-time move of old scheduled messages from Outbox into Scheduled; it does
			// nothing if either folder could not be ensured.
			MoveLegacyScheduledMessages(outboxFolder, scheduledFolder);
		}

		/// <summary>
		/// Returns the first folder of the type from the list, or creates and saves one. Returns
		/// null when the list or mailbox is null, or when no owner can be found and allowEmptyOwner
		/// is false.
		/// </summary>
		private EmailFolder EnsureLocalFolder(List<EmailFolder> folders, UserEmail userEmail,
			EmailFolderType folderType,
			ISessionContext sessionContext = null, bool refreshCache = false, bool allowEmptyOwner = false)
		{
			if (folders == null || userEmail == null)
			{
				return null;
			}

			var existingFolder = folders.FirstOrDefault(x => x.Type == folderType);
			if (existingFolder != null)
			{
				return existingFolder;
			}

			// The owner falls back from the mailbox's UserId to the owner of the first existing
			// folder; 0 means neither supplied one. For example, UserId 0 with an empty list
			// leaves 0, and then only a caller passing allowEmptyOwner, as GetSpecialFolder does,
			// still gets a row.
			var ownerId = userEmail.UserId;
			if (ownerId == 0)
			{
				ownerId = folders.FirstOrDefault()?.OwnerId ?? 0;
			}

			if (ownerId == 0 && !allowEmptyOwner)
			{
				return null;
			}

			var folder = CreateLocalFolder(userEmail.Id, ownerId, folderType, sessionContext);
			if (folder != null)
			{
				// The new row is appended to the caller's list, which in GetSpecialFolder is the
				// cached list itself. The cache entry is then replaced by a fresh read when asked
				// to, or when the mailbox is already cached.
				folders.Add(folder);
				if (refreshCache || _cacheFoldersByEmailId.IsExists(userEmail.Id))
				{
					_cacheFoldersByEmailId.SetValue(userEmail.Id,
						_emailFolderRepository.GetByEmailId(userEmail.Id, sessionContext));
				}
			}

			return folder;
		}

		/// <summary>
		/// The saved row has no Path and a zero UidValidity. For a Template row this is the unbound
		/// state that SyncImapFolders and ComparisonImapFolder later bind to a server Templates
		/// folder.
		/// </summary>
		private EmailFolder CreateLocalFolder(long userEmailId, long ownerId, EmailFolderType folderType,
			ISessionContext sessionContext)
		{
			var folder = new EmailFolder
			{
				Name = GetLocalFolderName(folderType),
				OwnerId = ownerId,
				UserEmailId = userEmailId,
				Type = folderType
			};

			return _emailFolderRepository.Save(folder, sessionContext);
		}

		private void MoveLegacyScheduledMessages(EmailFolder outboxFolder, EmailFolder scheduledFolder)
		{
			if (outboxFolder == null || scheduledFolder == null)
			{
				return;
			}

			var userEmailId = scheduledFolder.UserEmailId;

			// Skips mailboxes already migrated or being migrated by another thread; otherwise
			// claims the mailbox before leaving the lock.
			lock (_legacyScheduledMigrationLock)
			{
				if (_legacyScheduledMigrationCompleted.Contains(userEmailId) ||
					_legacyScheduledMigrationRunning.Contains(userEmailId))
				{
					return;
				}

				_legacyScheduledMigrationRunning.Add(userEmailId);
			}

			// The move runs outside the lock, so slow storage work for one mailbox does not hold
			// up others.
			try
			{
				using (var sessionContext = _sessionProvider.Get(null))
				{
					_emailMessageRepository.MoveScheduledMessagesToFolder(outboxFolder.Id, scheduledFolder.Id, sessionContext);
				}
			}
			catch
			{
				// On failure the claim is released so a later call retries the move, and the
				// exception is rethrown.
				lock (_legacyScheduledMigrationLock)
				{
					_legacyScheduledMigrationRunning.Remove(userEmailId);
				}

				throw;
			}

			// Success records the mailbox as done; the record is in memory only, so a new instance
			// calls the move once more.
			lock (_legacyScheduledMigrationLock)
			{
				_legacyScheduledMigrationRunning.Remove(userEmailId);
				_legacyScheduledMigrationCompleted.Add(userEmailId);
			}
		}

		/// <summary>
		/// Fixed labels for the three local-only types created here; any other type gets its enum
		/// name through ToLowerInvariantLocal.
		/// </summary>
		private static string GetLocalFolderName(EmailFolderType folderType)
		{
			return folderType switch
			{
				EmailFolderType.Outbox => "Исходящие",
				EmailFolderType.Template => "Шаблоны",
				EmailFolderType.Scheduled => "Запланированные",
				_ => folderType.ToString().ToLowerInvariantLocal()
			};
		}

		public void Run(Action<IMailFolder> action, User user, long folderId)
		{
			ArgumentNullException.ThrowIfNull(action);
			// Resolves the folder through the shared-folder load, which throws for unknown or
			// unshared folders, before the IMAP folder is opened.
			var folder = GetEmailFolder(folderId, user);
			Run(action, user, folder);
		}

		public UserEmail GetUserEmail(User user, EmailFolder folder)
		{
			ArgumentNullException.ThrowIfNull(user);
			if (folder == null)
			{
				throw new InvalidOperationException($"Email Folder can not be null {user.Id}");
			}

			var userEmailId = folder.UserEmailId;
			return GetUserEmail(user, userEmailId);
		}

		private UserEmail GetUserEmail(User user, long userEmailId, AccessType type = AccessType.None)
		{
			// Rights are checked before the mailbox is read; a mailbox that passes the check but
			// has no row yields null.
			if (!_userEmailService.HasRightsToEmail(userEmailId, user, type))
			{
				throw new ApiException(ExceptionStatus.Forbidden,
					$"User does not have access rights {userEmailId};user:{user.Id}");
			}

			return _userEmailRepository.GetByIds(new List<long> { userEmailId }).FirstOrDefault();
		}

		/// <summary>
		/// Fills in a signature only when none is set and the user has a contact. The list is
		/// empty, so attachmentsList is an empty string. For contact name N and culture En the
		/// value is &lt;p&gt;N&lt;br&gt; followed by a space, the footer and &lt;/p&gt;, all
		/// wrapped in literal double quotes.
		/// </summary>
		private static void SetDefault(User user, EmailSettingsItem item)
		{
			if (item?.Struct == null)
			{
				return;
			}

			item.Struct.Sign ??= new EmailSettingsSign();
			if (!string.IsNullOrWhiteSpace(item.Struct.Sign.Value))
			{
				return;
			}

			var contact = user.Contact;
			if (contact is null)
			{
				return;
			}

			var name = contact.GetName();

			var list = new List<string> { };
			var attachmentsList = string.Join("<br>", list);
			// When TrySelectByCulture fails, the footer for the default culture is used.
			var sentFromText = SentFromTexts.TrySelectByCulture(user.Culture, out var text)
				? text
				: SentFromTexts[CultureConst.Default];
			item.Struct.Sign.Value =
				$"\"<p>{name}<br>{attachmentsList} {sentFromText}</p>\"";
		}


		/// <summary>
		/// Works from the per-mailbox cache, loading it on first use. Outbox and Drafts are created
		/// when absent and Scheduled is ensured even without a known owner, while Template is only
		/// looked up. For Spoofing and any other type the lowest id wins when several exist.
		/// </summary>
		public EmailFolder GetSpecialFolder(long userEmailId, EmailFolderType folderType, ISessionContext sessionContext)
		{
			if (!_cacheFoldersByEmailId.TryGetValue(userEmailId, out var folders))
			{
				_cacheFoldersByEmailId.SetValue(userEmailId,
					folders = _emailFolderRepository.GetByEmailId(userEmailId, sessionContext));
			}

			if (folderType == EmailFolderType.Outbox)
			{
				var value = folders.FirstOrDefault(x => x.Type == folderType);
				// When Outbox or Drafts is missing, it is created and returned.
				if (value == null)
				{
					// AddEmailFolder saves the row and replaces the cache entry, but this local
					// folders list is not extended.
					value = AddEmailFolder(userEmailId, sessionContext, folders, folderType, "Исходящие");
				}

				return value;
			}

			if (folderType == EmailFolderType.Drafts)
			{
				var value = folders.FirstOrDefault(x => x.Type == folderType);
				if (value == null)
				{
					value = AddEmailFolder(userEmailId, sessionContext, folders, folderType, "Drafts");
				}

				return value;
			}

			if (folderType == EmailFolderType.Template)
			{
				return folders.FirstOrDefault(x => x.Type == folderType);
			}

			if (folderType == EmailFolderType.Spoofing)
			{
				return folders.Where(x => x.Type == EmailFolderType.Spoofing).OrderBy(x => x.Id).FirstOrDefault();
			}

			if (folderType == EmailFolderType.Scheduled)
			{
				// The mailbox row is read for its owner; EnsureLocalFolder returns null if that
				// row is missing.
				var userEmail = _userEmailRepository.GetById(userEmailId, sessionContext);
				return EnsureLocalFolder(folders, userEmail, EmailFolderType.Scheduled, sessionContext, refreshCache: true,
					allowEmptyOwner: true);
			}

			return folders.Where(x => x.Type == folderType).OrderBy(x => x.Id).FirstOrDefault();
		}

		public EmailFolder GetOrCreateTemplatesFolder(long userEmailId, User user, ISessionContext sessionContext)
		{
			// The lock covers the whole lookup, sync and creation, so a second caller for the
			// mailbox sees the folder the first one made.
			using (_templatesFolderLocks.Acquire(userEmailId))
			{
				return GetOrCreateTemplatesFolderCore(userEmailId, user, sessionContext);
			}
		}

		private EmailFolder GetOrCreateTemplatesFolderCore(long userEmailId, User user, ISessionContext sessionContext)
		{
			ArgumentNullException.ThrowIfNull(user);
			// Requires Write on the mailbox; the rights failure throws before any folder is read.
			var userEmail = GetUserEmail(user, userEmailId, AccessType.Write);
			var templateFolder = _emailFolderRepository.GetByEmailId(userEmailId, sessionContext)
				.FirstOrDefault(x => x.Type == EmailFolderType.Template);

			// An IMAP template row without UidValidity or Path, or no row at all, triggers a full
			// sync. That sync can create Templates on the server and bind an unbound row, or add a
			// Template row for a server folder whose name starts with template, so the row is read
			// again afterwards.
			if (userEmail.IsImap())
			{
				if (templateFolder == null || templateFolder.UidValidity == 0 ||
					string.IsNullOrEmpty(templateFolder.Path))
				{
					using var client = _imapServiceProvider.GetClient(userEmail);
					SyncImapFolders(user, userEmail, client, sessionContext);
					templateFolder = _emailFolderRepository.GetByEmailId(userEmailId, sessionContext)
						.FirstOrDefault(x => x.Type == EmailFolderType.Template);
				}
			}

			if (templateFolder == null)
			{
				// Still nothing: an IMAP mailbox gets a Templates folder under the first personal
				// namespace and a row bound to its path and UidValidity; other mailboxes get a
				// local row.
				if (userEmail.IsImap())
				{
					var imapTemplateFolder = CreateImapFolder(user, userEmail, null, "Templates", sessionContext);
					templateFolder = new EmailFolder
					{
						Name = imapTemplateFolder.Name,
						Path = imapTemplateFolder.FullName,
						UidValidity = imapTemplateFolder.UidValidity,
						OwnerId = userEmail.UserId,
						UserEmailId = userEmailId,
						Type = EmailFolderType.Template
					};
					templateFolder = _emailFolderRepository.Save(templateFolder, sessionContext);
				}
				else
				{
					templateFolder = CreateLocalFolder(userEmailId, userEmail.UserId, EmailFolderType.Template,
						sessionContext);
				}
			}

			// Both caches are refreshed so later GetSpecialFolder calls and tree reads see the
			// template folder.
			_cacheFoldersByEmailId.SetValue(userEmailId, _emailFolderRepository.GetByEmailId(userEmailId, sessionContext));
			_cacheFolders.Clear();
			return templateFolder;
		}

		/// <summary>
		/// Saves a folder of the type unless the list already has one. The owner comes from the
		/// first listed folder, else from the mailbox through GetEmail. The cache is replaced with
		/// a fresh read when Save returns a row; the object returned is the one built here.
		/// </summary>
		private EmailFolder AddEmailFolder(long userEmailId, ISessionContext sessionContext, List<EmailFolder> folders,
			EmailFolderType emailFolderType, string name)
		{
			var folder = folders.FirstOrDefault(x => x.Type == emailFolderType);
			if (folder == null)
			{
				var ownerId = folders.FirstOrDefault()?.OwnerId;
				if (ownerId == null)
				{
					var email = _userEmailService.GetEmail(userEmailId);
					ownerId = email.UserId;
				}

				folder = new EmailFolder
				{
					Name = name,
					OwnerId = ownerId.Value,
					UserEmailId = userEmailId,
					Type = emailFolderType
				};
				var f = _emailFolderRepository.Save(folder);
				if (f != null)
				{
					_cacheFoldersByEmailId.SetValue(userEmailId,
						_emailFolderRepository.GetByEmailId(userEmailId, sessionContext));
				}
			}

			return folder;
		}

		public EmailSettingsItem GetSettings(User user, long userEmailId)
		{
			ArgumentNullException.ThrowIfNull(user);
			var sharedEmails = _userEmailService.GetSharedEmails(user);
			return GetSettings(user, userEmailId, sharedEmails);
		}

		public EmailSettingsItem GetSettings(User user, long userEmailId, ICollection<UserEmail> sharedEmails)
		{
			ArgumentNullException.ThrowIfNull(user);
			// A mailbox found in sharedEmails is accepted without further checks. Any other id is
			// loaded and checked with default access rights, and a missing or denied mailbox is
			// logged and throws.
			var userEmail = sharedEmails.FirstOrDefault(x => x.Id == userEmailId);
			if (userEmail == null)
			{
				var email = _userEmailRepository.GetById(userEmailId);
				if (email == null)
				{
					_logger.LogWarning(
						"Email settings request failed: mailbox not found. UserId={UserId}; UserEmailId={UserEmailId}",
						user.Id, userEmailId);
					throw new ApiException(ExceptionStatus.EmailFolderNotFound,
						$"User email not found {userEmailId}, for user {user.Id}");
				}

				if (!_userEmailService.HasRightsToEmail(email, user))
				{
					_logger.LogWarning(
						"Email settings request failed: no access rights. UserId={UserId}; UserEmailId={UserEmailId}; OwnerId={OwnerId}",
						user?.Id, userEmailId, email.UserId);
					throw new ApiException(ExceptionStatus.Forbidden,
						$"User does not have access rights {userEmailId};user:{user.Id}");
				}

				userEmail = email;
			}

			var settings = _userEmailSettingsRepository.GetByEmailId(new List<long> { userEmailId }).FirstOrDefault();

			var item = new EmailSettingsItem();

			// A stored row's JSON replaces the item entirely, after which Id and UserEmailId are
			// set from the row and mailbox; if the JSON deserializes to null, null is returned.
			// Without a row, a default item with a generated signature is returned and its Id
			// stays unset.
			if (settings != null)
			{
				item = JsonConvert.DeserializeObject<EmailSettingsItem>(settings.Json);
				if (item != null)
				{
					item.Id = settings.Id;
					item.UserEmailId = userEmail.Id;
				}
			}
			else
			{
				SetDefault(user, item);
				item.UserEmailId = userEmailId;
			}

			return item;
		}

		/// <summary>
		/// Returns one item per shared mailbox in GetSharedEmails order. Settings rows are indexed
		/// by mailbox id, so ToDictionary throws if two rows share one. Unlike the single-mailbox
		/// overload, a row whose JSON yields null falls through to a default item.
		/// </summary>
		public List<EmailSettingsItem> GetSettings(User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			var emails = _userEmailService.GetSharedEmails(user);
			if (!emails.FastAny())
			{
				return new List<EmailSettingsItem>();
			}

			var emailIds = emails.Select(x => x.Id).ToList();
			var settingsByEmailId = _userEmailSettingsRepository.GetByEmailId(emailIds)
				.ToDictionary(x => x.UserEmailId, x => x);
			var items = new List<EmailSettingsItem>(emailIds.Count);
			foreach (var emailId in emailIds)
			{
				EmailSettingsItem item;
				if (settingsByEmailId.TryGetValue(emailId, out var settings))
				{
					item = JsonConvert.DeserializeObject<EmailSettingsItem>(settings.Json);
					if (item != null)
					{
						item.Id = settings.Id;
						item.UserEmailId = settings.UserEmailId;
						items.Add(item);
						continue;
					}
				}

				item = new EmailSettingsItem();
				SetDefault(user, item);
				item.UserEmailId = emailId;
				items.Add(item);
			}

			return items;
		}

		public EmailFolder GetFolder(long id, User user, AccessType accessType = AccessType.None)
		{
			// A null user gives Forbidden here instead of the ArgumentNullException CheckRights
			// would throw.
			if (user is null)
			{
				throw new ApiException(ExceptionStatus.Forbidden);
			}

			var folder = CheckRights(id, user, accessType);
			return folder;
		}

		public IMailFolder GetImapFolder(User user, EmailFolder folder, ImapClient? client)
		{
			// Returns null for a missing folder or one with no Path. The caller's client is used
			// when given; otherwise one is obtained and the returned folder is bound to it.
			if (folder is null || string.IsNullOrEmpty(folder.Path))
			{
				return null;
			}

			var userEmail = GetUserEmail(user, folder);
			var mailClient = client ?? _imapServiceProvider.GetClient(userEmail);
			if (mailClient == null)
			{
				throw new InvalidOperationException(
					$"UserId:{user.Id}. imapClient is null email:{userEmail.Email};serverId:{userEmail.EmailServer?.Id}");
			}

			// Zero UidValidity on a type at or after Inbox in the enum order starts a sync through
			// RefreshImapFolders with the same client. The folder object passed in is not
			// reloaded, so GetFolder below still uses the Path it already held.
			if (folder.UidValidity == 0 && folder.Type >= EmailFolderType.Inbox)
			{
				// in some reasons folder is not sync to server
				RefreshImapFolders(user, userEmail, mailClient);
			}

			if (string.IsNullOrEmpty(folder.Path))
			{
				_logger.LogWarning("Path is null or empty. IMAP folder not found (Id={folderId}). Sync required.", folder.Id);
			}

			return mailClient.GetFolder(folder.Path);
		}

		public bool IsSpamFolder(EmailFolder folder)
		{
			return folder != null && (folder.Type == EmailFolderType.Spam || folder.Type == EmailFolderType.Junk);
		}

		public bool IsSnoozedFolder(EmailFolder folder)
		{
			if (folder is null)
			{
				return false;
			}

			return folder.Type == EmailFolderType.Snoozed;
		}

		/// <summary>
		/// Links the mailbox's rows by ParentId with a linear parent search per row; rows whose
		/// parent is not among them become roots. LocalPath is then filled top-down, and both the
		/// flat list and the roots are returned.
		/// </summary>
		private EmailFolders GetMailBoxTree(long userEmailId, ISessionContext? sessionContext = null)
		{
			var tree = new List<EmailFolder>();


			var localFolders = _emailFolderRepository.GetByEmailId(userEmailId, sessionContext);
			foreach (var localFolder in localFolders)
			{
				EmailFolder? parent = null;
				if (localFolder.ParentId.HasValue)
				{
					parent = localFolders.FirstOrDefault(x => x.Id == localFolder.ParentId.Value);
				}

				if (parent != null)
				{
					parent.Children.Add(localFolder);
				}
				else
				{
					tree.Add(localFolder);
				}
			}


			foreach (var folder in tree)
			{
				SetFolderLocalPath(folder, null);
			}

			return new EmailFolders(localFolders, tree);
		}

		/// <summary>
		/// Joins names with a slash from the root down: root Work with child Alpha gets LocalPath
		/// Work/Alpha. ComparisonImapFolder matches unbound rows on this value.
		/// </summary>
		private static void SetFolderLocalPath(EmailFolder folder, string path)
		{
			folder.LocalPath = string.IsNullOrEmpty(path) ? folder.Name : $"{path}/{folder.Name}";
			foreach (var child in folder.Children)
			{
				SetFolderLocalPath(child, folder.LocalPath);
			}
		}

		/// <summary>
		/// Opens a client for the folder's mailbox, runs the action and closes the folder if the
		/// action left it open. If the action throws, Close is skipped and only the client's
		/// disposal remains.
		/// </summary>
		private void Run(Action<IMailFolder> action, User user, EmailFolder folder)
		{
			var userEmail = GetUserEmail(user, folder);
			using var client = _imapServiceProvider.GetClient(userEmail);
			var imapFolder = GetImapFolder(user, folder, client);
			if (imapFolder == null)
			{
				throw new ApiException(ExceptionStatus.EmailFolderNotFound, $"Email folder not found {folder?.Id}");
			}

			action(imapFolder);
			if (imapFolder.IsOpen)
			{
				imapFolder.Close();
			}
		}

		/// <summary>
		/// Same flow as the private overload, but the action also receives the mailbox.
		/// </summary>
		public void Run(Action<IMailFolder, UserEmail> action, User user, EmailFolder folder)
		{
			ArgumentNullException.ThrowIfNull(action);

			var userEmail = GetUserEmail(user, folder);
			using var client = _imapServiceProvider.GetClient(userEmail);
			var imapFolder = GetImapFolder(user, folder, client);
			if (imapFolder == null)
			{
				throw new ApiException(ExceptionStatus.EmailFolderNotFound, $"Email folder not found {folder?.Id}");
			}

			action(imapFolder, userEmail);

			if (imapFolder.IsOpen)
			{
				imapFolder.Close();
			}
		}

		public TValue Execute<TValue>(Func<IMailFolder, TValue> action, User user, long folderId)
		{
			ArgumentNullException.ThrowIfNull(action);

			var folder = GetEmailFolder(folderId, user);
			return Execute(action, user, folder);
		}

		/// <summary>
		/// Both folders must belong to one mailbox so they can be opened on a single client; the
		/// action receives them together, and its result is returned after both are closed.
		/// </summary>
		public TValue Execute<TValue>(Func<IMailFolder, IMailFolder, TValue> action, User user, EmailFolder folderFrom,
			EmailFolder folderTo)
		{
			ArgumentNullException.ThrowIfNull(action);
			ArgumentNullException.ThrowIfNull(folderFrom);
			ArgumentNullException.ThrowIfNull(folderTo);
			if (folderFrom.UserEmailId != folderTo.UserEmailId)
			{
				_logger.LogWarning(
					"Запрещена IMAP-операция между разными почтовыми ящиками. UserId={UserId}; FromFolderId={FromFolderId}; ToFolderId={ToFolderId}; FromUserEmailId={FromUserEmailId}; ToUserEmailId={ToUserEmailId}",
					user?.Id, folderFrom.Id, folderTo.Id, folderFrom.UserEmailId, folderTo.UserEmailId);
				throw new ApiException(ExceptionStatus.Forbidden,
					"Нельзя выполнить операцию с папками разных почтовых ящиков");
			}

			// Rights are checked for the source mailbox here and again for each folder inside
			// GetImapFolder.
			using var client = _imapServiceProvider.GetClient(GetUserEmail(user, folderFrom));
			var imapFolderFrom = GetImapFolder(user, folderFrom, client);
			var imapFolderTo = GetImapFolder(user, folderTo, client);
			if (imapFolderFrom == null || imapFolderTo == null)
			{
				throw new ApiException(ExceptionStatus.EmailFolderNotFound,
					$"Email folder not found {folderFrom.Id};{folderTo.Id}");
			}

			var result = action(imapFolderFrom, imapFolderTo);

			if (imapFolderFrom.IsOpen)
			{
				imapFolderFrom.Close();
			}

			if (imapFolderTo.IsOpen)
			{
				imapFolderTo.Close();
			}

			return result;
		}

		/// <summary>
		/// Any exception from the action is logged with the mailbox address and not rethrown;
		/// default(TValue), such as null or false, is returned instead, and the folder is closed in
		/// every case.
		/// </summary>
		private TValue Execute<TValue>(Func<IMailFolder, TValue> action, User user, EmailFolder folder)
		{
			var userEmail = GetUserEmail(user, folder);
			using var client = _imapServiceProvider.GetClient(userEmail);
			var imapFolder = GetImapFolder(user, folder, client);
			if (imapFolder == null)
			{
				throw new ApiException(ExceptionStatus.EmailFolderNotFound, 54012,
					$"Not found imap folder {userEmail?.Id}, {userEmail?.Email}");
			}

			try
			{
				return action(imapFolder);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "email: {EmailEmail}", userEmail.Email);
			}
			finally
			{
				if (imapFolder.IsOpen)
				{
					imapFolder.Close();
				}
			}

			return default;
		}


		public bool MoveFolder(long movingId, long toId, User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			using var session = _sessionProvider.Get(null);
			var moving = _emailFolderRepository.GetById(movingId, session);
			var target = _emailFolderRepository.GetById(toId, session);
			// Both folders must exist and share one mailbox, and the user needs Write on that
			// mailbox.
			if (moving == null)
			{
				throw new ApiException(ExceptionStatus.BadRequest, $"Moving folder {movingId} does not exist");
			}

			if (target == null)
			{
				throw new ApiException(ExceptionStatus.BadRequest, $"Target folder {toId} does not exist");
			}

			if (moving.UserEmailId != target.UserEmailId)
			{
				throw new ApiException(ExceptionStatus.BadRequest,
					$"The {movingId} folder being moved belongs to another mailbox");
			}

			var userEmail = _userEmailRepository.GetById(moving.UserEmailId, session);
			if (userEmail == null)
			{
				throw new ApiException(ExceptionStatus.BadRequest, $"Email {moving.UserEmailId} does not exist");
			}

			if (!_userEmailService.HasRightsToEmail(userEmail, user, AccessType.Write))
			{
				throw new ApiException(ExceptionStatus.Forbidden,
					$"User {user.Id} does not have the rights to move the folder {movingId}");
			}

			// Rejects moving a folder into itself or any descendant. For A (1) containing B (2)
			// containing C (3), moving 1 into 3 fails because FillChildren(1) yields C and B.
			if (movingId == toId || FillChildren(movingId, _emailFolderRepository.GetByEmailId(moving.UserEmailId, session))
				    .Any(x => x.Id == toId))
			{
				throw new ApiException(ExceptionStatus.BadRequest,
					$"The {movingId} folder can not be moved into itself or its subfolder {toId}");
			}

			// On IMAP the server move and resync run first and the row is read again, because the
			// sync may already have rewritten its Path and ParentId; ParentId is then set to the
			// target either way.
			if (userEmail.IsImap())
			{
				MoveImapFolder(user, userEmail, moving, target, session);
				moving = _emailFolderRepository.GetById(movingId, session) ?? moving;
			}

			moving.ParentId = toId;
			_emailFolderRepository.Save(moving);
			_cacheFolders.Clear();
			return true;
		}

		public EmailFolder Create(string name, long? parentId, long? userEmailId, User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			using var session = _sessionProvider.Get(null);
			// A duplicate name under the same parent and mailbox for this user is refused before
			// anything else is read.
			var folder = _emailFolderRepository.GetExists(name, parentId, userEmailId, user.Id);
			if (folder is not null)
			{
				throw new ApiException(ExceptionStatus.EmailFolderExists, $"Email folder already exists {name};{parentId}");
			}

			EmailFolder parentFolder = null;
			UserEmail email;
			// The mailbox follows the parent folder when one is given, overriding any userEmailId;
			// with neither, the first shared mailbox is used.
			if (parentId != null)
			{
				parentFolder = _emailFolderRepository.GetById(parentId.Value, session);
				if (parentFolder == null)
				{
					throw new ApiException(ExceptionStatus.EmailFolderNotFound,
						$"Folder {parentId.Value} does not exist");
				}

				userEmailId = parentFolder.UserEmailId;
				email = _userEmailRepository.GetById(parentFolder.UserEmailId, session);
			}
			else if (userEmailId == null)
			{
				email = _userEmailService.GetSharedEmails(user).FirstOrDefault();
				if (email == null)
				{
					throw new ApiException(ExceptionStatus.NotFound,
						$"Not found any emails for user:{user.Id}");
				}
			}
			else
			{
				email = _userEmailRepository.GetById(userEmailId.Value, session);
			}

			// userEmailId has a value whenever this branch is reached: the parent branch sets it,
			// and the shared-mailbox branch has already thrown on null.
			if (email == null)
			{
				throw new ApiException(ExceptionStatus.EmailFolderRequireIntegrateWithEmailServer,
					$"Email {userEmailId.Value} not exists");
			}

			if (!_userEmailService.HasRightsToEmail(email, user, AccessType.Write))
			{
				throw new ApiException(ExceptionStatus.Forbidden,
					$"User {user.Id} does not have the rights to create a folder in email {email.Id}");
			}

			folder = new EmailFolder
			{
				Name = name,
				ParentId = parentId,
				OwnerId = user.Id,
				UserEmailId = email.Id,
				Type = EmailFolderType.UserFolder
			};

			// For IMAP the server folder is created first, so a server failure leaves no row; the
			// row then stores the server path and UidValidity.
			if (email.IsImap())
			{
				var imapFolder = CreateImapFolder(user, email, parentFolder, name, session);
				folder.Path = imapFolder.FullName;
				folder.UidValidity = imapFolder.UidValidity;
			}

			_emailFolderRepository.Save(folder, session);
			return folder;
		}

		private IMailFolder CreateImapFolder(User user, UserEmail email, EmailFolder parent, string name,
			ISessionContext session)
		{
			using var client = _imapServiceProvider.GetClient(email);

			// Finds the IMAP parent: an unbound parent row is located through a full sync, a bound
			// one by its Path, and no parent means the root of the first personal namespace.
			IMailFolder parentFolder;
			if (parent != null)
			{
				if (parent.UidValidity == 0 || string.IsNullOrEmpty(parent.Path))
				{
					var nodes = SyncImapFolders(user, email, client, session);
					var node = FindFolderInTree(nodes, parent.Id);
					if (node == null)
					{
						throw new ApiException(ExceptionStatus.EmailFolderNotFound,
							$"Folder {parent.Id} does not exist");
					}

					parentFolder = node.ImapFolder;
				}
				else
				{
					parentFolder = client.GetFolder(parent.Path);
				}
			}
			else
			{
				parentFolder = client.GetFolder(client.PersonalNamespaces[0]);
			}

			// The second argument asks for a folder that can hold messages; a new folder not
			// already subscribed is then subscribed.
			var imapUserFolder = parentFolder.Create(name, true);
			if (imapUserFolder != null && !imapUserFolder.Attributes.HasFlag(FolderAttributes.Subscribed))
			{
				imapUserFolder.Subscribe();
			}

			return imapUserFolder;
		}

		private void RenameImapFolder(User user, UserEmail email, EmailFolder folder, string name,
			ISessionContext session)
		{
			using var client = _imapServiceProvider.GetClient(email);
			// An unbound row is first located on the server through a full sync, by its local id.
			if (folder.UidValidity == 0 || string.IsNullOrEmpty(folder.Path))
			{
				var nodes = SyncImapFolders(user, email, client, session);
				var node = FindFolderInTree(nodes, folder.Id);
				if (node == null)
				{
					throw new ApiException(ExceptionStatus.EmailFolderNotFound,
						$"Folder {folder.Id} does not exist");
				}

				// Rename keeps the parent and changes only the last name segment. The sync that
				// follows writes the new Name and Path into this row and into the descendants
				// whose paths changed with it.
				node.ImapFolder.Rename(node.ImapFolder.ParentFolder!, name);
			}
			else
			{
				var imfFolder = client.GetFolder(folder.Path);
				imfFolder.Rename(imfFolder.ParentFolder!, name);
			}

			// refresh user folders
			SyncImapFolders(user, email, client, session);
		}

		private void MoveImapFolder(User user, UserEmail email, EmailFolder moving, EmailFolder target,
			ISessionContext session)
		{
			using var client = _imapServiceProvider.GetClient(email);
			// Falls back to a full sync to locate both server folders when the moving row has no
			// UidValidity or Path, or the target has no UidValidity or Name. The move itself is a
			// Rename into the target that keeps the folder's own name.
			if (moving.UidValidity == 0 || string.IsNullOrEmpty(moving.Path) || target.UidValidity == 0 ||
				string.IsNullOrEmpty(target.Name))
			{
				var nodes = SyncImapFolders(user, email, client, session);
				var nodeFrom = FindFolderInTree(nodes, moving.Id);
				if (nodeFrom == null)
				{
					throw new ApiException(ExceptionStatus.EmailFolderNotFound,
						$"Folder {moving.Id} does not exist");
				}

				var nodeTo = FindFolderInTree(nodes, target.Id);
				if (nodeTo == null)
				{
					throw new ApiException(ExceptionStatus.EmailFolderNotFound,
						$"Folder {target.Id} does not exist");
				}

				nodeFrom.ImapFolder.Rename(nodeTo.ImapFolder, nodeFrom.ImapFolder.Name);
			}
			else
			{
				var imfFolderMoving = client.GetFolder(moving.Path);
				var imfFolderTarget = client.GetFolder(target.Path);
				if (imfFolderMoving == null)
				{
					throw new ApiException(ExceptionStatus.Forbidden,
						$"Moving IMAP folder {moving.Path} not found");
				}

				if (imfFolderTarget == null)
				{
					throw new ApiException(ExceptionStatus.Forbidden,
						$"Target IMAP folder {target.Path} not found");
				}

				imfFolderMoving.Rename(imfFolderTarget, imfFolderMoving.Name);
			}

			// refresh user folders
			SyncImapFolders(user, email, client, session);
		}

		private void DeleteImapFolder(UserEmail email, EmailFolder folder)
		{
			// Each call opens and disposes its own client and addresses the folder by its stored
			// Path.
			using var client = _imapServiceProvider.GetClient(email);

			var f = client.GetFolder(folder.Path);
			f.Delete();
		}

		/// <summary>
		/// Depth-first search by stored row id. It runs on nodes returned by SyncImapFolders, where
		/// SyncFolder has given every node a LocalFolder.
		/// </summary>
		private FolderTreeNode FindFolderInTree(List<FolderTreeNode> nodes, long emailFolder)
		{
			for (var i = 0; i < nodes.Count; i++)
			{
				var node = nodes[i];
				if (node.LocalFolder.Id == emailFolder)
				{
					return node;
				}

				var children = FindFolderInTree(node.Children, emailFolder);
				if (children != null)
				{
					return children;
				}
			}

			return null;
		}

		/// <summary>
		/// Reconciles the stored rows of one mailbox with the server tree and returns the server
		/// nodes, each bound to a row. Rows that no server folder matches are deleted, except
		/// local-only types, and server folders without a row get one.
		/// </summary>
		private List<FolderTreeNode> SyncImapFolders(User user, UserEmail mailBox, ImapClient imapClient,
			ISessionContext session)
		{
			var tree = GetMailBoxTree(mailBox.Id, session);
			var nodes = GetImapFolderTreeNodes(imapClient, mailBox);
			var emailFolders = new List<EmailFolder>();
			foreach (var folder in tree.Tree)
			{
				// Namespace roots stay out of the flat list; their subtrees are matched per
				// namespace below.
				if (folder.Type is EmailFolderType.PersonalNamespace or EmailFolderType.OtherNamespace
					or EmailFolderType.SharedNamespace)
				{
					continue;
				}

				GetFolders(folder, emailFolders);
			}

			// An unbound local Template row with no Template-typed server folder causes Templates
			// to be created under the first personal namespace. The server tree is then read again
			// so the row can bind to it.
			var templateFolder = emailFolders.FirstOrDefault(x =>
				x.Type == EmailFolderType.Template && (x.UidValidity == 0 || String.IsNullOrEmpty(x.Path)));
			if (templateFolder != null && !ContainsFolderType(nodes, EmailFolderType.Template))
			{
				var imapUserFolder = imapClient.GetFolder(imapClient.PersonalNamespaces[0])
					.Create("Templates", true);
				if (imapUserFolder != null && !imapUserFolder.Attributes.HasFlag(FolderAttributes.Subscribed))
				{
					imapUserFolder.Subscribe();
				}

				nodes = GetImapFolderTreeNodes(imapClient, mailBox);
			}

			// Folders the delete scheduler is still removing are cut from the server tree with
			// their subtrees, so this sync neither binds nor recreates rows for them. The async
			// call is waited on synchronously.
			var deletingFolders =
				_emailFolderRepository.GetDeletingFoldersAsync(mailBox.Id).GetAwaiter().GetResult();
			var deletingPaths = deletingFolders.Select(x => x.Path).Where(x => x != null).ToHashSet();
			RemoveDeletingFolders(nodes, deletingPaths);

			foreach (var node in nodes)
			{
				// Ordinary top-level nodes are matched against the flat list. Matched and
				// local-only rows are nulled in it, leaving only unmatched rows behind.
				if (!node.ImapFolder.IsNamespace)
				{
					ComparisonImapFolder(node, emailFolders);
				}
				else
				{
					// A namespace node binds to the stored namespace root of the same type and
					// path. That root's descendants are matched against the node's subtree, and
					// the descendants left unmatched are deleted right away.
					for (var i = 0; i < tree.Tree.Count; i++)
					{
						var folder = tree.Tree[i];

						if (folder != null && folder.Type == node.FolderType && folder.Path == node.ImapFolder.FullName)
						{
							node.LocalFolder = folder;
							var emailFolderBound = new List<EmailFolder>();
							foreach (var child in folder.Children)
							{
								CollectFolders(child, emailFolderBound);
							}

							ComparisonImapFolder(node, emailFolderBound);

							var folderIdsDelete = emailFolderBound.Where(x => x != null && !IsLocalFolder(x))
								.Select(x => x.Id).ToArray();
							if (folderIdsDelete.Length > 0)
							{
								_logger.LogWarning("Delete email folders {Join}", string.Join(",", folderIdsDelete));
								DeleteLocal(folderIdsDelete, session);
							}

							// Clearing the slot marks the root as bound, so the namespace clean-up
							// below does not delete it.
							tree.Tree[i] = folder = null;
						}
					}
				}
			}

			// remove root folders that exist only locally
			var folderIds = tree.Tree.Where(x => x != null && (x.Type == EmailFolderType.PersonalNamespace || x.Type == EmailFolderType.OtherNamespace || x.Type == EmailFolderType.SharedNamespace))
				.Select(x => x.Id).ToArray();
			// Only namespace roots are considered here; ordinary roots were in the flat list and
			// are handled next.
			if (folderIds.Length > 0)
			{
				_logger.LogWarning("Delete namespace email folders {Join}", string.Join(",", folderIds));
				DeleteLocal(folderIds, session);
			}

			// remove folders that exist only locally
			var folderIdsDeleteLocal = emailFolders.Where(x => x != null && !IsLocalFolder(x)).Select(x => x.Id)
				.ToArray();
			// The entries still non-null were matched by no server node; local-only types are
			// kept.
			if (folderIdsDeleteLocal.Length > 0)
			{
				_logger.LogWarning("Delete local email folders {Join}", string.Join(",", folderIdsDeleteLocal));
				DeleteLocal(folderIdsDeleteLocal, session);
			}

			// Runs after all deletions, so saved rows reflect the final binding; nodes are saved
			// parent first, which gives children a ParentId.
			foreach (var node in nodes)
			{
				SyncFolder(node, user, mailBox, session);
			}

			return nodes;

			void CollectFolders(EmailFolder folder, List<EmailFolder> list)
			{
				// Same pre-order flattening as GetFolders, applied to one namespace root's
				// descendants.
				list.Add(folder);
				if (folder.Children != null)
				{
					foreach (var child in folder.Children)
					{
						CollectFolders(child, list);
					}
				}
			}
		}

		/// <summary>
		/// Creates a row for a node that no stored folder matched, or writes back the server's
		/// name, path, parent, missing UidValidity and type for a bound one. Recursion runs parent
		/// before children, so a new child's ParentId can use the parent row just saved.
		/// </summary>
		private void SyncFolder(FolderTreeNode node, User user, UserEmail email, ISessionContext session)
		{
			if (node.LocalFolder == null)
			{
				var emailFolder = new EmailFolder
				{
					UidValidity = node.ImapFolder.UidValidity,
					Name = node.ImapFolder.Name,
					Path = node.ImapFolder.FullName,
					ParentId = node.Parent?.LocalFolder?.Id,
					OwnerId = user.Id,
					UserEmailId = email.Id,
					Type = node.FolderType
				};
				node.LocalFolder = _emailFolderRepository.Save(emailFolder, session);
			}
			else
			{
				// changed is a bit set of what differs: 1 name, 2 path, 4 UidValidity, 8 type. A
				// renamed folder whose type also changed gives 9, and any non-zero value saves
				// once.
				var changed = 0;
				// Name and path compare with case, so a case-only rename on the server updates
				// the row.
				if (!node.LocalFolder.Name.Equals(node.ImapFolder.Name, StringComparison.Ordinal))
				{
					changed = 1;
					node.LocalFolder.Name = node.ImapFolder.Name;
				}

				if (string.IsNullOrEmpty(node.LocalFolder.Path) ||
					!node.LocalFolder.Path.Equals(node.ImapFolder.FullName, StringComparison.Ordinal))
				{
					changed |= 2;
					node.LocalFolder.Path = node.ImapFolder.FullName;
					// ParentId is re-derived only when the path changed: from the parent node's
					// row, or cleared for a top-level node.
					if (node.Parent?.LocalFolder != null)
					{
						node.LocalFolder.ParentId = node.Parent.LocalFolder.Id;
					}
					else
					{
						node.LocalFolder.ParentId = null;
					}
				}

				// A stored non-zero UidValidity is kept even if the server reports another value.
				if (node.LocalFolder.UidValidity == 0)
				{
					changed |= 4;
					node.LocalFolder.UidValidity = node.ImapFolder.UidValidity;
				}

				// The type derived from the server tree overrides the stored one.
				if (node.FolderType != node.LocalFolder.Type)
				{
					changed |= 8;
					node.LocalFolder.Type = node.FolderType;
				}

				if (changed > 0)
				{
					_emailFolderRepository.Save(node.LocalFolder, session);
				}
			}

			foreach (var childNode in node.Children)
			{
				SyncFolder(childNode, user, email, session);
			}
		}

		/// <summary>
		/// Reads the folders of the first personal namespace and of every other and shared
		/// namespace into one map keyed by full name, then links them into a tree. Only the
		/// personal namespace gets name-based type detection.
		/// </summary>
		private List<FolderTreeNode> GetImapFolderTreeNodes(ImapClient imapClient, UserEmail email)
		{
			if (imapClient.PersonalNamespaces.Count > 1)
			{
				_logger.LogWarning("Count of personal namespaces = {PersonalNamespacesCount}",
					imapClient.PersonalNamespaces.Count);
			}

			var folders = new Dictionary<string, FolderTreeNode>();
			// The personal namespace is read first, so the detection pass below sees only its
			// folders.
			GetFolders(imapClient.PersonalNamespaces[0], EmailFolderType.PersonalNamespace, true);
			foreach (var folderNamespace in imapClient.OtherNamespaces)
			{
				GetFolders(folderNamespace, EmailFolderType.OtherNamespace);
			}

			foreach (var folderNamespace in imapClient.SharedNamespaces)
			{
				GetFolders(folderNamespace, EmailFolderType.SharedNamespace);
			}

			try
			{
				return BuildImapFolderTreeNode(folders);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "email: {EmailEmail}", email.Email);
				throw;
			}

			void GetFolders(FolderNamespace folderNamespace, EmailFolderType folderType,
				bool checkSpecialUseFolders = false)
			{
				foreach (var folder in imapClient.GetFolders(folderNamespace,
					         StatusItems.Count | StatusItems.UidNext | StatusItems.UidValidity))
				{
					// Ancestors are added by walking ParentFolder, so a parent the listing did not
					// return still gets a node. The first namespace to add a name fixes its folder
					// type, and empty names are skipped.
					for (var current = folder; current != null; current = current.ParentFolder)
					{
						if (!String.IsNullOrEmpty(current.FullName) && !folders.ContainsKey(current.FullName))
						{
							folders.Add(current.FullName, new FolderTreeNode(current, folderType));
						}
					}
				}

				if (!checkSpecialUseFolders)
				{
					return;
				}

				// These flags record whether any folder carries the matching special-use
				// attribute.
				var isSent = false;
				var isArchive = false;
				var isTrash = false;
				var isDrafts = false;
				var isJunk = false;

				var draftsNodes = new List<FolderTreeNode>();
				var archiveNodes = new List<FolderTreeNode>();
				var trashNodes = new List<FolderTreeNode>();
				var junkNodes = new List<FolderTreeNode>();
				var templateNodes = new List<FolderTreeNode>();
				var snoozedNodes = new List<FolderTreeNode>();
				var sentNodes = new List<FolderTreeNode>();
				foreach (var (_, folder) in folders)
				{
					// Because of the else-if chain, a folder with any of these attributes is never
					// name-matched, and a name lands in at most one group, the first in this
					// order.
					if (folder.ImapFolder.Attributes.HasFlag(FolderAttributes.Drafts))
					{
						isDrafts = true;
					}
					else if (folder.ImapFolder.Attributes.HasFlag(FolderAttributes.Archive))
					{
						isArchive = true;
					}
					else if (folder.ImapFolder.Attributes.HasFlag(FolderAttributes.Trash))
					{
						isTrash = true;
					}
					else if (folder.ImapFolder.Attributes.HasFlag(FolderAttributes.Junk))
					{
						isJunk = true;
					}
					else if (folder.ImapFolder.Attributes.HasFlag(FolderAttributes.Sent))
					{
						isSent = true;
					}
					else if (folder.ImapFolder.Name.StartsWith("draft", StringComparison.OrdinalIgnoreCase) ||
					         folder.ImapFolder.Name.StartsWith("черновик", StringComparison.OrdinalIgnoreCase))
					{
						draftsNodes.Add(folder);
					}
					else if (folder.ImapFolder.Name.StartsWith("archive", StringComparison.OrdinalIgnoreCase) ||
					         folder.ImapFolder.Name.StartsWith("архив", StringComparison.OrdinalIgnoreCase))
					{
						archiveNodes.Add(folder);
					}
					else if (folder.ImapFolder.Name.StartsWith("trash", StringComparison.OrdinalIgnoreCase) ||
					         folder.ImapFolder.Name.StartsWith("удаленные", StringComparison.OrdinalIgnoreCase))
					{
						trashNodes.Add(folder);
					}
					else if (folder.ImapFolder.Name.StartsWith("junk", StringComparison.OrdinalIgnoreCase) ||
					         folder.ImapFolder.Name.StartsWith("spam", StringComparison.OrdinalIgnoreCase) ||
					         folder.ImapFolder.Name.StartsWith("нежелательная", StringComparison.OrdinalIgnoreCase))
					{
						junkNodes.Add(folder);
					}
					else if (folder.ImapFolder.Name.StartsWith("template", StringComparison.OrdinalIgnoreCase) ||
					         folder.ImapFolder.Name.StartsWith("шаблон", StringComparison.OrdinalIgnoreCase))
					{
						templateNodes.Add(folder);
					}
					else if (folder.ImapFolder.Name.StartsWith("snoozed", StringComparison.OrdinalIgnoreCase) ||
					         folder.ImapFolder.Name.StartsWith("отложенные", StringComparison.OrdinalIgnoreCase))
					{
						snoozedNodes.Add(folder);
					}
					else if (folder.ImapFolder.Name.StartsWith("sent", StringComparison.OrdinalIgnoreCase) ||
					         folder.ImapFolder.Name.StartsWith("отправлен", StringComparison.OrdinalIgnoreCase))
					{
						sentNodes.Add(folder);
					}
				}

				// Name prefixes decide the type only when no folder carries the attribute. On a
				// server without a Drafts attribute, a folder named Drafts or Draft-old becomes
				// Drafts; if another folder has the attribute, these keep their type.
				if (!isDrafts)
				{
					foreach (var folder in draftsNodes)
					{
						folder.FolderType = EmailFolderType.Drafts;
					}
				}

				if (!isArchive)
				{
					foreach (var folder in archiveNodes)
					{
						folder.FolderType = EmailFolderType.Archive;
					}
				}

				if (!isTrash)
				{
					foreach (var folder in trashNodes)
					{
						folder.FolderType = EmailFolderType.Trash;
					}
				}

				if (!isJunk)
				{
					foreach (var folder in junkNodes)
					{
						folder.FolderType = EmailFolderType.Junk;
					}
				}

				if (!isSent)
				{
					foreach (var folder in sentNodes)
					{
						folder.FolderType = EmailFolderType.Sent;
					}
				}

				// Templates and Snoozed have no attribute to check, so a name match always sets
				// the type.
				foreach (var folder in templateNodes)
				{
					folder.FolderType = EmailFolderType.Template;
				}

				foreach (var folder in snoozedNodes)
				{
					folder.FolderType = EmailFolderType.Snoozed;
				}
			}
		}

		/// <summary>
		/// Links each node to the node of its parent's full name, but never to a parent whose name
		/// equals its own when case is ignored. Nodes whose parent is missing from the map, such as
		/// children of an unlisted namespace root, become roots. For INBOX and INBOX/Work, the
		/// second becomes a child of the first.
		/// </summary>
		private static List<FolderTreeNode> BuildImapFolderTreeNode(Dictionary<string, FolderTreeNode> folders)
		{
			foreach (var node in folders.Values)
			{
				var parentName = node.ImapFolder.ParentFolder?.FullName;
				if (parentName != null && folders.TryGetValue(parentName,
					    out var parentNode) && !parentNode.ImapFolder.FullName.Equals(node.ImapFolder.FullName,
					    StringComparison.OrdinalIgnoreCase))
				{
					node.Parent = parentNode;
					parentNode.Children.Add(node);
				}
			}

			return folders.Values.Where(x => x.Parent == null).ToList();
		}

		/// <summary>
		/// Removes every node whose full name is in the set; its children go with it, because
		/// recursion visits only the nodes that remain.
		/// </summary>
		internal static void RemoveDeletingFolders(List<FolderTreeNode> nodes, ISet<string> deletingPaths)
		{
			nodes.RemoveAll(node => deletingPaths.Contains(node.ImapFolder.FullName));
			foreach (var node in nodes)
			{
				RemoveDeletingFolders(node.Children, deletingPaths);
			}
		}

		private static void ComparisonImapFolders(List<FolderTreeNode> nodes, List<EmailFolder> emailFolders)
		{
			foreach (var node in nodes)
			{
				ComparisonImapFolder(node, emailFolders);
			}
		}

		/// <summary>
		/// Scans the flat list for the first row to bind this node to, nulling each consumed entry,
		/// then repeats for the children against the same list.
		/// </summary>
		private static void ComparisonImapFolder(FolderTreeNode node, List<EmailFolder> emailFolders)
		{
			for (var i = 0; i < emailFolders.Count; i++)
			{
				var emailFolder = emailFolders[i];
				if (emailFolder == null)
				{
					continue;
				}

				// An unbound Template row binds to the first Template node it meets, whatever its
				// path.
				if (emailFolder.Type == EmailFolderType.Template && node.FolderType == EmailFolderType.Template)
				{
					if (emailFolder.UidValidity == 0 || string.IsNullOrEmpty(emailFolder.Path))
					{
						node.LocalFolder = emailFolder;
						emailFolders[i] = null;
						break;
					}
				}

				// Local-only rows are dropped from the candidates as soon as they are passed.
				if (IsLocalFolder(emailFolder))
				{
					emailFolders[i] = null;
					continue;
				}

				// A bound row matches on equal UidValidity, and only while the node is still
				// unbound; an unbound row matches when its LocalPath equals the node's Path.
				if (emailFolder.UidValidity != 0)
				{
					if (emailFolder.UidValidity == node.ImapFolder.UidValidity && node.LocalFolder == null)
					{
						node.LocalFolder = emailFolder;
						emailFolders[i] = null;
						break;
					}
				}
				else
				{
					if (emailFolder.LocalPath == node.Path)
					{
						node.LocalFolder = emailFolder;
						emailFolders[i] = null;
						break;
					}
				}
			}

			ComparisonImapFolders(node.Children, emailFolders);
		}

		/// <summary>
		/// Types that exist only in storage: the sync never deletes them, and a mailbox holding
		/// only these counts as not yet loaded.
		/// </summary>
		private static bool IsLocalFolder(EmailFolder folder)
		{
			return folder.Type == EmailFolderType.Outbox || folder.Type == EmailFolderType.Spoofing ||
				   folder.Type == EmailFolderType.Scheduled;
		}

		/// <summary>
		/// recursive check for folder
		/// </summary>
		/// <param name="folder">
		///     Start folder.
		///     Recursively get children folders
		/// </param>
		/// <param name="list">result collection</param>
		internal static void GetFolders(EmailFolder folder, List<EmailFolder> list)
		{
			// Pre-order: each folder is added before its children.
			list.Add(folder);
			if (folder.Children != null)
			{
				foreach (var child in folder.Children)
				{
					GetFolders(child, list);
				}
			}
		}

		private static bool ContainsFolderType(IEnumerable<FolderTreeNode> nodes, EmailFolderType folderType)
		{
			foreach (var node in nodes)
			{
				if (node.FolderType == folderType || ContainsFolderType(node.Children, folderType))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Only the memory cache is released; the flag turns later calls into no-ops.
		/// </summary>
		public void Dispose()
		{
			if (!_isDispose)
			{
				_mailBoxesLocks?.Dispose();
				_isDispose = true;
			}
		}

		public void SetFoldersOrder(List<ItemOrder> folderOrderMapping, User user)
		{
			ArgumentNullException.ThrowIfNull(user);
			// Ids and orders are paired by position in the mapping. Every id must resolve through
			// GetEmailFolder, which throws for folders outside the user's shared mailboxes and
			// reloads the shared folders on each call.
			var ids = folderOrderMapping.Select(x => x.Id).ToArray();
			var orders = folderOrderMapping.Select(x => x.Order).ToArray();

			var folders = new List<EmailFolder>();
			
			foreach(var id in ids)
			{
				var folder = GetEmailFolder(id,user);
				if (folder is null)
				{
					throw new ApiException(ExceptionStatus.NotFound, $"folderId:{id}");
				}
				
				folders.Add(folder);
			}
			
			// Rights are checked once per distinct mailbox with the default access type, before a
			// single repository call stores all the orders.
			foreach (var emailId in folders.Select(f => f.UserEmailId).Distinct().ToList())
			{
				if(!_userEmailService.HasRightsToEmail(emailId, user))
				{
					throw new ApiException(ExceptionStatus.Forbidden, $"User {user.Id} does not have access rights to email {emailId}");
				}
			}
			_emailFolderRepository.SetFoldersOrder(ids, orders);
		}
	}
}
