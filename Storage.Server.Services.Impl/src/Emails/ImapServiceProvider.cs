/*
 * Opens authenticated IMAP connections for a user's mail account and mirrors the server's folder
 * tree into the folder repository. GetNewImapClient asks the auth-failure tracker before
 * connecting, then reports success or failure to it. RefreshMailBoxInternal lists the server
 * folders and matches them to stored folders, first by UIDVALIDITY and then by full path. It saves
 * new folders through the recursive AddOrUpdate, then deletes stored folders the server no longer
 * lists, together with their messages and attachment files. Calls on a shared client or folder run
 * one at a time because Execute locks on that object.
 */
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Users;
using System.Net;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Helpers;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;

namespace Storage.Server.Services.Impl.Emails {
	public sealed class ImapServiceProvider : IImapServiceProvider {
		private readonly ISecuritySettings _securitySettings;
		private readonly IEmailMessageRepository _emailMessageRepository;
		private readonly IFileService _fileService;
		private readonly ICsCryptoStorageService _cryptoStorageService;
		private readonly IEmailFolderRepository _emailFolderRepository;
		private readonly IUserService _userService;
		private readonly ILogger _logger;
		private readonly ISaslMechanismProvider _saslMechanismProvider;
		/// <summary>
		/// Created here rather than injected, and it shares this provider's logger.
		/// </summary>
		private readonly ImapAuthFailureTracker _authFailureTracker;

		public ImapServiceProvider(ISecuritySettings securitySettings, IEmailMessageRepository emailMessageRepository
			, IFileService fileService, ICsCryptoStorageService cryptoStorageService
			, IEmailFolderRepository emailFolderRepository, IUserService userService
			, ILoggerFactory loggerFactory
			, ISaslMechanismProvider saslMechanismProvider
			, IUserEmailAuthFailureRepository authFailureRepository) {
			_securitySettings = securitySettings;
			_emailMessageRepository = emailMessageRepository;
			_fileService = fileService;
			_cryptoStorageService = cryptoStorageService;
			_emailFolderRepository = emailFolderRepository;
			_userService = userService;
			_saslMechanismProvider = saslMechanismProvider;
			_logger = loggerFactory.CreateLogger<ImapServiceProvider>();
			_authFailureTracker = new ImapAuthFailureTracker(authFailureRepository, _logger);
		}

		/// <summary>
		/// Returns null without throwing when the request has no email, when the stored password is
		/// empty, or when the IMAP port is zero. Any exception after the block check goes to the
		/// failure tracker, is logged, and is rethrown after the partly built client is disposed.
		/// The caller owns the returned connected client.
		/// </summary>
		public ImapClient GetNewImapClient(OpenImapRequest request) {
			ArgumentNullException.ThrowIfNull(request);
			var email = request.Email;
			var decrypt = request.Decrypt;
			if (email == null) {
				_logger.LogWarning("User does not have setup for email");
				return default;
			}

			// Runs outside the try, so an exception thrown here is never passed to OnFailure.
			_authFailureTracker.EnsureNotBlocked(email, request);

			var userEmail = email.Email;
			// Starts as the address so the error log still has a login when the failure happens
			// before the SASL login is resolved.
			var originalLogin = email.Email;
			ImapClient result = null;
			var emailUserId = email.UserId;
			var emailServer = email.EmailServer;
			try {
				if (string.IsNullOrEmpty(email.Password)) {
					_logger.LogWarning("Password can not be null or empty:Email:{UserEmail};Id:{EmailId};UserId:{EmailUserId}", userEmail, email.Id, emailUserId);
					return default;
				}

				// When Decrypt is not set, the stored value is used as the password as it is.
				var pass = decrypt
					? _cryptoStorageService.Decrypt(email.Password)
					: email.Password;
				result = new ImapClient {
					Timeout = request.Timeout,
					SslProtocols = SslHelpers.GetSslProtocols()
				};

				if (_securitySettings.SwitchOffCheckSslCert) {
					result.CheckCertificateRevocation = false;
					result.ServerCertificateValidationCallback = (_, _, _, _) => true;
				}

				// A missing server configuration throws and goes through the catch as a recorded
				// failure. A zero port returns null without reaching either OnSuccess or
				// OnFailure.
				var emailServerValue = emailServer
					?? throw new InvalidOperationException($"Email server does not setup for user {email.Id}");
				if (emailServerValue.ImapPort == 0) {
					_logger.LogWarning("User imap port is zero");
					return default;
				}

				// The stored connection type is cast directly to MailKit's SecureSocketOptions, so
				// its numeric values must match that enum's values.
				var socketOptions = (MailKit.Security.SecureSocketOptions)emailServerValue.ImapConnectionType;
				var login = _saslMechanismProvider.GetEmailLogin(emailServerValue.ImapLoginType, email);
				originalLogin = login;
				result.Connect(emailServerValue.ImapServer, emailServerValue.ImapPort, socketOptions);
				var loginPlain = _saslMechanismProvider.GetLoginPlain(emailServerValue.ImapLoginType);
				// Accounts with the no-login type stay connected but unauthenticated. Every other
				// type authenticates with the SASL mechanism named by GetLoginPlain.
				if (emailServerValue.ImapLoginType != Contracts.Entities.Email.EmailLoginType.EmailWithoutLoginAndPassword)
					result.Authenticate(MailKit.Security.SaslMechanism.Create(loginPlain,
						new NetworkCredential() {
							Password = pass,
							UserName = login
						}));

				// Reached only after the connect succeeds and, where the login type needs it,
				// authentication succeeds.
				_authFailureTracker.OnSuccess(email, request);

				return result;
			}
			catch (Exception e) {
				_authFailureTracker.OnFailure(email, request, e);
				_logger.LogError(e, "Can not create Imap Client for email:{UserEmail},login:{Login};EmailUserId:{EmailUserId};ImapServer:{ImapServer};EmailServerId:{EmailServerId};{EMessage}"
					, userEmail, originalLogin, email.UserId, emailServer?.ImapServer, email.EmailServer?.Id, e.Message);
				result?.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Wraps the account in a request that leaves every other option at its default.
		/// </summary>
		public ImapClient GetClient(UserEmail userEmail) {
			return GetNewImapClient(new OpenImapRequest {
				Email = userEmail
			});
		}

		/// <summary>
		/// Lists folders of the first personal namespace only, while holding the client's lock.
		/// First throws if the server reports no personal namespace.
		/// </summary>
		public IList<IMailFolder> GetAllFolders(ImapClient imapClient) {
			return Execute(imapClient,
				() => imapClient.GetFolders(imapClient.PersonalNamespaces.First()));
		}

		/// <summary>
		/// Runs the action under callObject's monitor so two threads never drive the same client or
		/// folder at once. A null object means the action runs without a lock.
		/// </summary>
		private static void Execute(object? callObject, Action action) {
			if (callObject == null) {
				action();
				return;
			}

			lock (callObject) {
				action();
			}
		}

		private static TValue Execute<TValue>(object? callObject, Func<TValue> func) {
			if (callObject == null) return func();

			lock (callObject) {
				return func();
			}
		}

		/// <summary>
		/// When imapClient is null, a client is opened here and disconnected and disposed in the
		/// finally. A client passed in by the caller is left open. If the new client comes back
		/// null, the method logs and returns without touching stored folders.
		/// </summary>
		public void RefreshMailBoxInternal(User contextUser, UserEmail email, ImapClient imapClient) {
			ArgumentNullException.ThrowIfNull(contextUser);
			ArgumentNullException.ThrowIfNull(email);
			//in case of wrong usage
			var currentUser = contextUser;
			// currentUser is used only in log messages, so the account owner is logged even when
			// the caller passes a different user.
			if (email.UserId != currentUser.Id) {
				currentUser = _userService.Get(email.UserId);
			}

			var localClient = imapClient == null;
			imapClient ??= GetClient(email);

			if (imapClient == null) {
				_logger.LogError("Imap Client can not connect {EmailId}; UserId:{UserId};Email:{UserEmail}"
					, email.Id, currentUser.Id, currentUser.Email);
				return;
			}

			try {
				var imapFolders = GetAllFolders(imapClient);
				if (_logger.IsEnabled(LogLevel.Information)) {
					_logger.LogInformation("Try get imap folders for userId:{UserId};{EmailEmail}; ImapFolderCount:{FoldersCount}", currentUser.Id, email.Email, imapFolders.Count);
				}

				var dbFolders = _emailFolderRepository.GetByEmailId(email.Id);
				// A stored folder with a positive UidValidity is indexed only by that value, and
				// any other folder only by its path, so each record sits in one map. A duplicate
				// key overwrites the earlier record.
				var dbFoldersByUidValidity = new Dictionary<long, EmailFolder>();
				var dbFoldersByPath = new Dictionary<string, EmailFolder>();
				foreach (var emailFolder in dbFolders) {
					if (emailFolder.UidValidity > 0) {
						dbFoldersByUidValidity[emailFolder.UidValidity] = emailFolder;
						continue;
					}

					if (!Storage.Server.Common.StringHelper.IsNullOrEmpty(emailFolder.Path)) {
						dbFoldersByPath[emailFolder.Path] = emailFolder;
					}
				}

				// AddOrUpdate also puts every newly saved folder, including any parents it
				// creates, into the lookup maps.
				foreach (var folder in imapFolders) {
					if (_logger.IsEnabled(LogLevel.Information)) {
						_logger.LogInformation("Imap folder for {EmailEmail}; name:{FolderName};Attributes:{FolderAttributes};folder.Id:{FolderId}; Thread:{CurrentThreadManagedThreadId}"
							, email.Email, folder.Name, folder.Attributes, folder.Id, Environment.CurrentManagedThreadId);
					}

					if (folder.Attributes.HasFlag(FolderAttributes.NonExistent)) continue;
					AddOrUpdate(email, folder, dbFoldersByUidValidity, dbFoldersByPath);
				}


				// Every key the server still reports is removed, so anything left in either map is
				// stale. Keys of NonExistent folders are removed too, so their stored records
				// survive. Example: stored INBOX is keyed by UidValidity 5, and the server now
				// reports 7. AddOrUpdate saves a new record for INBOX. The old record stays in the
				// uid map and is deleted below along with its messages.
				foreach (var folder in imapFolders) {
					if (folder.UidValidity > 0) {
						dbFoldersByUidValidity.Remove(folder.UidValidity);
					}

					if (!Storage.Server.Common.StringHelper.IsNullOrEmpty(folder.FullName)) {
						dbFoldersByPath.Remove(folder.FullName);
					}
				}

				foreach (var deleteFolder in dbFoldersByUidValidity.Values) {
					if (_logger.IsEnabled(LogLevel.Information)) {
						_logger.LogInformation("Remove Imap folder for {UserEmail}; name:{EmailFolderName}; {EmailFolderId}"
							, currentUser.Email, deleteFolder.Name, deleteFolder.Id);
					}

					Delete(deleteFolder);
				}

				foreach (var deleteFolder in dbFoldersByPath.Values) {
					if (_logger.IsEnabled(LogLevel.Information)) {
						_logger.LogInformation("Remove Imap folder for {UserEmail}; name:{EmailFolderName}; {EmailFolderId}"
							, currentUser.Email, deleteFolder.Name, deleteFolder.Id);
					}

					Delete(deleteFolder);
				}
			}
			finally {
				// Errors from the sync still propagate after this cleanup.
				if (localClient) {
					ImapClientDisconnectScope.SafeDisconnect(imapClient, _logger);
					imapClient.Dispose();
				}
			}
		}

		public void Delete(EmailFolder folder) {
			ArgumentNullException.ThrowIfNull(folder);
			_logger.LogWarning("Imap service Delete folder {FolderId};{FolderName};{FolderOwnerId};{FolderPath}"
				, folder.Id, folder.Name, folder.OwnerId, folder.Path);
			Delete(folder.Id);
		}

		/// <summary>
		/// Message attachment files are deleted first, then message records, then the folder
		/// record. The folder is deleted even when it holds no messages. Attachments with no FileId
		/// are skipped.
		/// </summary>
		public void Delete(long folderId) {
			if (_logger.IsEnabled(LogLevel.Information)) {
				_logger.LogInformation("Try to delete all messages for folder {FolderId}", folderId);
			}

			var messageIds = _emailMessageRepository.GetIds(new GetEmailMessageRequest {
				FolderIds = [folderId], Size = 10000000
			});
			if (messageIds.FastAny()) {
				var fileIds = _emailMessageRepository.GetEmailMessageAttachments(messageIds)
					.Where(a => a.FileId != null)
					.Select(x => x.FileId!.Value
					).ToList();
				if (fileIds.FastAny()) {
					_fileService.Delete(fileIds);
				}

				_emailMessageRepository.Delete(messageIds);
			}

			_emailFolderRepository.Delete(folderId);
			_logger.LogWarning("Imap service Delete folder {FolderId}", folderId);
		}

		/// <summary>
		/// Failures are logged and swallowed so one folder cannot stop the refresh. NonExistent and
		/// NoSelect folders are never subscribed.
		/// </summary>
		private void EnsureFolderSubscription(IMailFolder folder) {
			if (folder == null) {
				return;
			}

			if (folder.Attributes.HasFlag(FolderAttributes.NonExistent) ||
				folder.Attributes.HasFlag(FolderAttributes.NoSelect)) {
				return;
			}

			try {
				Execute(folder, () => {
					if (!folder.Attributes.HasFlag(FolderAttributes.Subscribed)) {
						folder.Subscribe();
					}
				});
			}
			catch (Exception e) {
				_logger.LogWarning(e, "Failed to subscribe to folder '{FolderFullName}'", folder.FullName);
			}
		}

		/// <summary>
		/// Returns the stored folder matched by UidValidity, then by full path. Otherwise it
		/// recurses into the parent first so ParentId can be set, and saves a new record. A
		/// nameless folder returns null, which leaves its children without a parent. Recursion
		/// stops at a folder whose parent is null or NonExistent. A UidValidity of 0 never matches
		/// the first map, since only positive values are stored there.
		/// </summary>
		private EmailFolder? AddOrUpdate(UserEmail email, IMailFolder folder, Dictionary<long, EmailFolder> dbFoldersByUidValidity, Dictionary<string, EmailFolder> dbFoldersByPath) {
			if (string.IsNullOrEmpty(folder.Name)) {
				return default;
			}

			EnsureFolderSubscription(folder);

			if (!dbFoldersByUidValidity.TryGetValue(folder.UidValidity, out var childFolder)
				&& !dbFoldersByPath.TryGetValue(folder.FullName, out childFolder)) {
				var path = EmailFolderExt.MapEmailFolder(email, folder);
				if (folder.ParentFolder != null) {
					if (folder.ParentFolder.Attributes.HasFlag(FolderAttributes.NonExistent)) {
						if (_logger.IsEnabled(LogLevel.Information)) {
							_logger.LogInformation("Parent folder does not exist child:{FolderFullName};Parent:{FolderParentFolder}", folder.FullName, folder.ParentFolder);
						}
					}
					else {
						var parentFolder = AddOrUpdate(email, folder.ParentFolder, dbFoldersByUidValidity, dbFoldersByPath);
						path.ParentId = parentFolder?.Id;
					}
				}

				_emailFolderRepository.Save(path);
				// The new record goes into both maps so a sibling with the same parent finds it
				// instead of saving a duplicate.
				if (folder.UidValidity > 0) {
					dbFoldersByUidValidity[folder.UidValidity] = path;
				}

				if (!string.IsNullOrEmpty(folder.FullName)) {
					dbFoldersByPath[folder.FullName] = path;
				}

				return path;
			}

			// A stored folder without a parent is linked once its parent is visible. A folder that
			// already has a ParentId is never moved to a different parent.
			if (folder.ParentFolder != null && childFolder.ParentId == null
				&& !folder.ParentFolder.Attributes.HasFlag(FolderAttributes.NonExistent)) {
				var parentFolder = AddOrUpdate(email, folder.ParentFolder, dbFoldersByUidValidity, dbFoldersByPath);
				childFolder.ParentId = parentFolder?.Id;
				_emailFolderRepository.Save(childFolder);
			}

			return childFolder;
		}
	}
}
