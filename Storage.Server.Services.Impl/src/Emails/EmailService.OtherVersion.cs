/*
 * Lets a user save an email attachment as a document, list a folder's messages, and manage failed
 * sends. GetMessages works out the folder scope, checks mailbox rights and reads the thread
 * setting, then builds a cache key. On a cache miss it either runs a search to get message ids or
 * asks the bus for a background folder refresh, and then reads counts and pages from the message
 * repository. The error-folder methods check the send item and the caller's mailbox rights, then
 * list, delete or return that send item. The injected services are stored once by the constructor,
 * and the methods share no mutable state apart from the folder-message cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using DevGroup.CardDav.Implementations;
using DevGroup.CardDav.Implementations.Communication;
using DevGroup.CardDav.Model;
using DevGroup.CardDav.Model.Filter;
using DevGroup.CardDav.Model.VCard;
using DevGroup.CardDav.Model.VCard.Types;
using DevGroup.iCalendar.CalDav.Server.Core.Tables;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Utils;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Consts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Emails.Entities;
using Storage.Server.Contracts.Emails.SmtpServer;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Utils;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Assignments;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Contacts;
using Storage.Server.Services.Users;
using FileInfo = System.IO.FileInfo;
using MailboxAddress = MimeKit.MailboxAddress;
using SearchQuery = MailKit.Search.SearchQuery;

namespace Storage.Server.Services.Impl.Emails
{
	public sealed partial class EmailService : IEmailService
	{
		private readonly IUserEmailRepository _userEmailRepository;

		private readonly ISecuritySettings _securitySettings;
		private readonly IDocumentService _documentService;
		private readonly IDirectoryService _directoryService;
		private readonly IEmailFolderService _emailFolderService;
		private readonly ICsCryptoStorageService _cryptoStorageService;
		private readonly ISingleRmqBus _singleRmqBus;
		private readonly IEmailFolderRepository _emailFolderRepository;
		private readonly IEmailMessageRepository _emailMessageRepository;
		private readonly IFileService _fileService;
		private readonly IUserRepository _userRepository;
		private readonly ISearchEmailService _searchEmailService;
		private readonly IEmailMessageService _emailMessageService;
		private readonly Regex _domainRegex = new Regex("(?<=@).+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
		private readonly IEmailServerRepository _emailServerRepository;
		private readonly IUserEmailSettingsRepository _userEmailSettingsRepository;
		private readonly IEmailDomainsService _emailDomainsService;
		private readonly ILogger _logger;
		private readonly IUserService _userService;
		/// <summary>
		/// Holds listing responses under the composite string key built in GetMessages, so a hit
		/// skips every repository call.
		/// </summary>
		private readonly ICache<string, GetEmailMessageResponse> _cacheFolderMessages;
		private readonly IEmailServerIntegrationService _emailServerIntegrationService;
		private readonly ISystemClock _clock;
		private readonly ISessionProvider _sessionProvider;
		private readonly IEmailMessageSnoozeRepository _emailMessageSnoozeRepository;
		private readonly IAddressBookService _addressBookService;
		private readonly IImapServiceProvider _imapServiceProvider;
		private readonly IEmailMessageSendItemsRepository _emailMessageSendItemsRepository;
		private readonly IEmailMessageOutboxService _emailMessageOutboxService;
		private readonly IMimeMessageBuilder _mimeMessageBuilder;
		private readonly IUserEmailService _userEmailService;
		private readonly IEmailMessageAutoActionsRepository _emailMessageAutoActionsRepository;
		private readonly IEmailBlockedSenderRepository _emailBlockedSenderRepository;
		private readonly ICustomerScopeAccessService _customerScopeAccessService;
		private readonly IFilePreviewRepository _filePreviewRepository;
		private readonly ISaslMechanismProvider _saslMechanismProvider;

		public EmailService(
			IUserEmailRepository userEmailRepository,
			ISecuritySettings securitySettings,
			IDocumentService documentService,
			IDirectoryService directoryService,
			IEmailFolderService emailFolderService,
			ICsCryptoStorageService cryptoStorageService,
			ILoggerFactory factory,
			ISingleRmqBus singleRmqBus,
			IEmailFolderRepository emailFolderRepository,
			IEmailMessageRepository emailMessageRepository,
			IFileService fileService,
			IUserRepository userRepository,
			ISearchEmailService searchEmailService,
			IEmailMessageService emailMessageService,
			IEmailServerRepository emailServerRepository,
			ICache<string, GetEmailMessageResponse> cacheFolderMessages,
			IEmailServerIntegrationService emailServerIntegrationService,
			IUserEmailSettingsRepository userEmailSettingsRepository,
			IEmailDomainsService emailDomainsService,
			IUserService userService,
			ISystemClock clock,
			ISessionProvider sessionProvider,
			IEmailMessageSnoozeRepository emailMessageSnoozeRepository,
			IAddressBookService addressBookService,
			IImapServiceProvider imapServiceProvider,
			IEmailMessageSendItemsRepository emailMessageSendItemsRepository,
			IEmailMessageOutboxService emailMessageOutboxService,
			IMimeMessageBuilder mimeMessageBuilder,
			IUserEmailService userEmailService,
			IEmailMessageAutoActionsRepository emailMessageAutoActionsRepository,
			IEmailBlockedSenderRepository emailBlockedSenderRepository,
			ICustomerScopeAccessService customerScopeAccessService,
			IFilePreviewRepository filePreviewRepository,
			ISaslMechanismProvider saslMechanismProvider)
		{
			// Makes legacy code-page encodings such as windows-1251 available through
			// Encoding.GetEncoding, which .NET Core does not ship by default.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			_logger = factory.CreateLogger<EmailService>();

			_cacheFolderMessages = cacheFolderMessages;
			_emailServerIntegrationService = emailServerIntegrationService;
			_userEmailRepository = userEmailRepository;
			_securitySettings = securitySettings;
			_documentService = documentService;
			_directoryService = directoryService;
			_emailFolderService = emailFolderService;
			_cryptoStorageService = cryptoStorageService;
			_singleRmqBus = singleRmqBus;
			_emailFolderRepository = emailFolderRepository;
			_emailMessageRepository = emailMessageRepository;
			_fileService = fileService;
			_userRepository = userRepository;
			_searchEmailService = searchEmailService;
			_emailMessageService = emailMessageService;
			_emailServerRepository = emailServerRepository;
			_userEmailSettingsRepository = userEmailSettingsRepository;
			_emailDomainsService = emailDomainsService;
			_userService = userService;
			_clock = clock;
			_sessionProvider = sessionProvider;
			_emailMessageSnoozeRepository = emailMessageSnoozeRepository;
			_addressBookService = addressBookService;
			_imapServiceProvider = imapServiceProvider;
			_emailMessageSendItemsRepository = emailMessageSendItemsRepository;
			_emailMessageOutboxService = emailMessageOutboxService;
			_mimeMessageBuilder = mimeMessageBuilder;
			_userEmailService = userEmailService;
			_emailMessageAutoActionsRepository = emailMessageAutoActionsRepository;
			_emailBlockedSenderRepository = emailBlockedSenderRepository;
			_customerScopeAccessService = customerScopeAccessService;
			_filePreviewRepository = filePreviewRepository;
			_saslMechanismProvider = saslMechanismProvider;
		}

		public object SaveToDisk(long folderId, long messageId, User user, string fileName,
			long? directoryId = null, ApiContext context = null)
		{
			// With no target directory, the attachment goes to the user's EmailAttachments
			// directory. An explicit directory must pass a Modify rights check first, or the call
			// stops there.
			ArgumentNullException.ThrowIfNull(user, nameof(user));
			if (!directoryId.HasValue)
			{
				var directory = _directoryService.GetDirectory(DirectoryType.EmailAttachments, user);
				directoryId = directory.Id;
			}
			else
			{
				_directoryService.CheckRightsToDirectory(directoryId.Value, user, AccessType.Modify);
			}
			// The message is loaded first so that its Id and Uid are available for the attachment
			// lookup by file name and for the not-found message.
			var message = _emailMessageService.GetMessage(messageId, user, false);
			EmailMessageAttachment attachment = _emailMessageService.GetAttachments(message.Id, folderId, user, fileName);
			if (attachment == null)
				throw new ApiException(ApiStatusCode.NotFound, $"Attachment no found id:{message.Id};fileName:{fileName};ExternalId:{message.Uid}");
			// The stored file is private to the user. Its size comes from Stream.Length, so the
			// attachment stream must support seeking.
			var file = new FileResult()
			{
				Stream = attachment.Stream,
				File = new FileDataModel()
				{
					AccessModifier = FileAccessModifier.Private,
					Description = attachment.FileName,
					MimeType = attachment.MimeType,
					OwnerId = user.Id,
					Size = attachment.Stream.Length,
					Name = attachment.FileName,
					Timestamp = _clock.UtcNow.UtcDateTime
			}
			};
			// Upload reports created documents through the Result list rather than a return value.
			// AutoRename avoids a name clash, and FirstOrDefault returns null if nothing was
			// added.
			var res = new List<DocumentDataModel>();
			var _request = new UploadDocumentRequest
			{
				File = file,
				User = user,
				DirectoryId = directoryId.Value,
				Result = res,
				Rules = CopyRules.AutoRename,
				ApiContext = context
			};
			_documentService.Upload(_request);
			return res.FirstOrDefault();
		}

		List<EmailMessageAttachment> GetEmailMessageAttachments(long id)
		{
			// Wraps the single id in a list because the repository only accepts batches of message
			// ids.
			var list = _emailMessageRepository.GetEmailMessageAttachments(new List<long>() { id });
			return list;
		}
		public GetEmailMessageResponse GetMessages(GetEmailByEmailIdMessageRequest request)
		{
			ArgumentNullException.ThrowIfNull(request, nameof(request));
			string key = string.Empty;
			var queryContext = request.SearchContext;
			if (queryContext != null)
			{
				// The search part of the cache key combines every search criterion with Offset and
				// Size. For example, Query "invoice" with the other fields empty gives a key that
				// starts "invoice_".
				key = $"{queryContext.Query}_{queryContext.Body}_{queryContext.CompareType}_{queryContext.EndDate}_" +
				      $"{queryContext.From}_{queryContext.StartDate}_{queryContext.Subject}_{request.Offset}_{request.Size}_" +
				      $"{queryContext.HasAttachments}";
				if (queryContext.FolderIds != null && queryContext.FolderIds.Count > 0)
				{
					// A fresh GUID makes the key unique, so a search limited to explicit folders
					// never matches an earlier cache entry.
					key = Guid.NewGuid().ToString();
				}
				else
				{
					// Each requested mailbox must grant Elementary rights, otherwise the whole
					// call fails. Its folders are added except Drats, Spam, Trash and Archive.
					if (request.UserEmailIds.FastAny())
					{
						if (!request.FolderIds.FastAny())
						{
							request.FolderIds = new List<long>();
						}
						foreach (long userEmailId in request.UserEmailIds)
						{
							if (!_userEmailService.HasRightsToEmail(userEmailId, request.User, AccessType.Elementary))
							{
								throw new ApiException(ApiStatusCode.Unathorized,
									$"User {request.User.Id} does not have access rights to email {userEmailId}");
							}
							var folders = _emailFolderRepository.GetByEmailId(userEmailId, null);
							request.FolderIds.AddRange(folders.Where(f => f.Type != EmailFolderType.Drats
							                                               && f.Type != EmailFolderType.Spam
							                                               && f.Type != EmailFolderType.Trash
							                                               && f.Type != EmailFolderType.Archive)
								.Select(x => x.Id));
						}
					}
					// Distinct drops a folder that arrived both from the request and from mailbox
					// expansion. The ?. keeps FolderIds null when neither supplied any.
					request.FolderIds = request.FolderIds?.Distinct().ToList();
					queryContext.FolderIds = new List<long>(request.FolderIds?.Count ?? 1);
					if (request.FolderIds.FastAny())
					{
						foreach (var folderId in request.FolderIds)
						{
							CheckEmailFolder(folderId, request.User, request, queryContext);
						}
					}
					else if (request.FolderId.HasValue)
					{
						CheckEmailFolder(request.FolderId.Value, request.User, request, queryContext);
					}
					else
					{
						// With no folders or mailbox given, the search covers all of the user's
						// folders except these types. Unlike the mailbox expansion above, this set
						// keeps Trash but leaves out Errors, Snoozed and Scheduled.
						var typesFilter = new HashSet<EmailFolderType>()
						{
							EmailFolderType.Drats,
							EmailFolderType.Spam,
							EmailFolderType.Archive,
							EmailFolderType.Errors,
							EmailFolderType.Snoozed,
							EmailFolderType.Scheduled
						};
						var folders = _emailFolderService.GetEmailFolders(request.User).Where(x => !typesFilter.Contains(x.Value.Type));
						queryContext.FolderIds.AddRange(folders.Select(x => x.Key));
					}
				}
			}
			//В случаем обычной империи, не будет общих писем, а при общих письмах показываем только те, в которых включен "Показывать по цепочкам"
			bool showThreads = true;
			// The user's own address is preferred among the shared emails, with the first shared
			// email as the fallback. If there are none, threads stay collapsed by default.
			var sharedEmailsWithMyId = _userEmailService.GetSharedEmails(request.User);
			var myCommonEmail = sharedEmailsWithMyId.FirstOrDefault(x => x.Email == request.User.Email) ??
			                    sharedEmailsWithMyId.FirstOrDefault();
			if (myCommonEmail != null)
			{
				var mailSettings = _emailFolderService.GetSettings(request.User, myCommonEmail.Id);
				showThreads = mailSettings.Struct.ShowThreads;
			}
			request.CollapseThreads = showThreads;
			// Every input that changes the page is part of the key. For user 7, offset 0, folder
			// 12, no folder list, size 50 and no search, it becomes
			// "7_0_12__50__<field>_<order>_True".
			string cacheKey = $"{request.User.Id}_{request.Offset}_{request.FolderId}_{string.Join("_", request.FolderIds ?? new List<long>())}_" +
							  $"{request.Size}_{key}_{request.SortOrderField}_{request.SortOrder}_{request.CollapseThreads}";
			var data = _cacheFolderMessages[cacheKey];
			if (data is not null)
			{
				return data;
			}
			var response = new GetEmailMessageResponse
			{
				Items = new List<EmailMessage>(),
			};
			if (queryContext != null && queryContext.HasQuery)
			{
				// Searches by sender or recipient always include child messages, whatever the
				// caller asked for.
				if ((!string.IsNullOrWhiteSpace(queryContext.From) || !string.IsNullOrWhiteSpace(queryContext.To)) &&
					!request.IncludeChildren)
					request.IncludeChildren = true;
				// SearchMessages returns the matching ids, and these go into request.Ids for the
				// count and page queries below.
				request.Ids = SearchMessages(request);
				// queryContext is the same object as request.SearchContext, so clearing Query here
				// also clears it for GetCount and Get.
				queryContext.Query = string.Empty;
				if (!queryContext.NeedContinue && request.Ids.Count == 0 &&
				    request.Ids.Count == 0)
				{
					return response;
				}
				response.Count = _emailMessageRepository.GetCount(request);
			}
			else
			{
				// A plain listing publishes a refresh of the folder on the bus and then counts
				// what is already stored, without waiting for the refresh. User is set on the
				// clone explicitly before publishing.
				var newRequest = request.Clone();
				newRequest.User = request.User;
				_singleRmqBus.Publish(new RefreshEmailFolderItemsMessage() { Request = newRequest });
				response.Count = _emailMessageRepository.GetCount(request);
			}
			if (response.Count > 0)
			{
				// Messages marked deleted are left out of Items but still take part in Count,
				// because Count was read before this split.
				var items = _emailMessageRepository.Get(request);
				var deletedItems = new List<EmailMessage>();
				foreach (var item in items)
				{
					if (!item.IsDeleted)
					{
						response.Items.Add(item);	
					}
					else
					{
						deletedItems.Add(item);
					}
				}
				if (deletedItems.FastAny())
				{
					// Deleted messages are grouped by folder so that DeleteLocalUids is called
					// once per folder with that folder's Uids.
					foreach (var group in deletedItems.GroupBy(x => x.FolderId))
					{
						DeleteLocalUids(group.Select(x => x.Uid).ToList(), group.Key, request.User, true);
					}
				}

				// UnreadCount is only queried when the count is positive, otherwise it keeps its
				// default.
				response.UnreadCount = _emailMessageRepository.GetUnreadCount(request);
			}
			return response;
		}

		/// <summary>
		/// Получить список ошибок отправки или активных редактирований для почтового ящика
		/// </summary>
		public GetErrorsFolderResponse GetErrors(long emailId, int offset, int size, SortMode sortOrder, User user)
		{
			if (user == null)
			{
				throw new ApiException(ApiStatusCode.Unathorized, "User is null");
			}
			// The one session is shared by the mailbox lookup and both failure queries, and it is
			// disposed when the method returns.
			using var session = _sessionProvider.Get();
			var userEmail = _userEmailRepository.GetById(emailId, session);
			if (userEmail == null)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"User email not found {emailId}");
			}
			// Listing failures only needs Elementary rights on the mailbox, while DeleteError
			// needs Modify.
			if (!_userEmailService.HasRightsToEmail(userEmail, user, AccessType.Elementary))
			{
				throw new ApiException(ApiStatusCode.Unathorized,
					$"User {user.Id} does not have access rights to email {emailId}");
			}
			// Out-of-range paging is normalised: offset -5 and size 0 become offset 0 and size 30.
			var effectiveOffset = offset < 0 ? 0 : offset;
			var effectiveSize = size <= 0 ? 30 : size;
			var items = _emailMessageSendItemsRepository.GetFailures(emailId, effectiveOffset, effectiveSize, sortOrder, session);
			// The total is counted separately so that Count reflects every failure, not just the
			// returned page.
			var total = _emailMessageSendItemsRepository.GetFailuresCount(emailId, session);
			var result = new GetErrorsFolderResponse
			{
				Count = total,
				Items = new List<ErrorsFolderItemDto>(items.Count)
			};
			foreach (var item in items)
			{
				// Each item is mapped together with its mailbox, which is loaded once above rather
				// than per item.
				result.Items.Add(MapErrorsFolderItem(item, userEmail));
			}
			return result;
		}

		/// <summary>
		/// Удалить запись об ошибке отправки
		/// </summary>
		public void DeleteError(long sendItemId, User user)
		{
			// Non-positive ids are rejected before a session is opened.
			if (sendItemId <= 0)
			{
				throw new ApiException(ApiStatusCode.BadRequest, "sendItemId is invalid");
			}
			using var session = _sessionProvider.Get();
			var item = _emailMessageSendItemsRepository.GetById(sendItemId, session);
			if (item == null)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"Send item not found {sendItemId}");
			}
			// Removing a failure record needs Modify rights on the mailbox that owns the send
			// item.
			if (!_userEmailService.HasRightsToEmail(item.UserEmailId, user, AccessType.Modify))
			{
				throw new ApiException(ApiStatusCode.Unathorized,
					$"User {user?.Id} does not have access rights to email {item.UserEmailId}");
			}
			// Only the send-item record is deleted, by passing a one-element batch to the
			// repository.
			_emailMessageSendItemsRepository.Delete(new List<long> { sendItemId }, session);
		}

		/// <summary>
		/// Получить EmailMessageId для редактирования записи об ошибке отправки
		/// </summary>
		public ErrorsFolderEditResponse ReopenError(long sendItemId, User user)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));
			if (sendItemId <= 0)
			{
				throw new ApiException(ApiStatusCode.BadRequest, "sendItemId is invalid");
			}
			using var session = _sessionProvider.Get();
			var item = _emailMessageSendItemsRepository.GetById(sendItemId, session);
			if (item == null)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"Send item not found {sendItemId}");
			}
			// Reopening needs rights at two levels: Elementary on the owning mailbox here, and
			// Elementary on the linked message further down.
			if (!_userEmailService.HasRightsToEmail(item.UserEmailId, user, AccessType.Elementary))
			{
				throw new ApiException(ApiStatusCode.Unathorized,
					$"User {user?.Id} does not have access rights to email {item.UserEmailId}");
			}
			// A send item without a linked message cannot be edited, so it is rejected with
			// BadRequest.
			if (!item.EmailMessageId.HasValue)
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Элемент не поддерживает редактирование");
			}
			// The linked message is loaded by id, and FirstOrDefault yields null when it is gone,
			// which leads to NotFound.
			var message = _emailMessageRepository.Get(new List<long> { item.EmailMessageId.Value }, false, null)
				.FirstOrDefault();
			if (message == null)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"Message not found {item.EmailMessageId}");
			}
			if (!HasRights(user, message, AccessType.Elementary))
			{
				throw new ApiException(ApiStatusCode.Unathorized,
					$"User {user?.Id} does not have access rights to message {item.EmailMessageId}");
			}
			// Only the two ids are returned, and the send item itself is left unchanged.
			return new ErrorsFolderEditResponse
			{
				SendItemId = item.Id,
				EmailMessageId = item.EmailMessageId.Value
			};
		}
    }

}
