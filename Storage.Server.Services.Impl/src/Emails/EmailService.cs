/*
 * Implements mail operations for a user: saving an attachment into the document store, listing
 * folder messages with optional search, and reading, deleting or reopening failed send items.
 * SaveToDisk resolves a target directory, pulls the attachment through the message service and
 * hands it to the document service as a new upload. GetMessages first widens or checks the folder
 * set for a search, then answers from a shared response cache keyed by the request's paging,
 * filter and display settings, and otherwise counts and loads messages from the repository. The
 * send-failure methods each open one session and check mailbox rights before reading or deleting.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Internal;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Contacts;
using Storage.Server.Services.Users;
using Bsa.Msa.RabbitMq.Core.Interfaces;

namespace Storage.Server.Services.Impl.Emails
{
	public sealed partial class EmailService : IEmailService
	{
		private readonly ILogger                    _logger;

		private readonly IUserEmailRepository              _userEmailRepository;
		private readonly IUserEmailAuthFailureRepository   _authFailureRepository;
		private readonly ISecuritySettings                 _securitySettings;
		private readonly IDocumentService                  _documentService;
		private readonly IDirectoryService                 _directoryService;
		private readonly IEmailFolderService               _emailFolderService;
		private readonly ICsCryptoStorageService           _cryptoStorageService;
		private readonly ISingleRmqBus                     _singleRmqBus;
		private readonly IEmailFolderRepository            _emailFolderRepository;
		private readonly IEmailMessageRepository           _emailMessageRepository;
		private readonly IFileService                      _fileService;
		private readonly IUserRepository                   _userRepository;
		private readonly ISearchEmailService               _searchEmailService;
		private readonly IEmailMessageService              _emailMessageService;
		private readonly IEmailServerRepository            _emailServerRepository;
		private readonly IUserEmailSettingsRepository      _userEmailSettingsRepository;
		private readonly IEmailDomainsService              _emailDomainsService;
		private readonly IUserService                      _userService;
		/// <summary>
		/// Shared cache of message-list responses, read in GetMessages under a key built from the
		/// user id, paging, folders, search filter, sort and display flags.
		/// </summary>
		private readonly ICache<string, GetEmailMessageResponse> _cacheFolderMessages;
		private readonly IEmailServerIntegrationService          _emailServerIntegrationService;
		private readonly ISystemClock                            _clock;
		private readonly ISessionProvider                        _sessionProvider;
		private readonly IEmailMessageSnoozeRepository     _emailMessageSnoozeRepository;
		private readonly IAddressBookService               _addressBookService;
		private readonly IImapServiceProvider              _imapServiceProvider;
		private readonly IEmailMessageSendItemsRepository  _emailMessageSendItemsRepository;
		private readonly IEmailMessageOutboxService        _emailMessageOutboxService;
		private readonly IMimeMessageBuilder               _mimeMessageBuilder;
		private readonly IUserEmailService                 _userEmailService;
		private readonly IEmailMessageAutoActionsRepository _emailMessageAutoActionsRepository;
		private readonly IEmailBlockedSenderRepository     _emailBlockedSenderRepository;
		private readonly ICustomerScopeAccessService       _customerScopeAccessService;
		private readonly IFilePreviewRepository              _filePreviewRepository;
		private readonly ISaslMechanismProvider             _saslMechanismProvider;
		private readonly IEmailTasksRegistrationService       _emailTasksRegistrationService;
		private readonly IEmailJunkFilterService              _emailJunkFilterService;
		private readonly Regex _domainRegex           = new Regex("(?<=@).+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

		public EmailService(IUserEmailRepository userEmailRepository, ISecuritySettings securitySettings, IDocumentService documentService, IDirectoryService directoryService, IEmailFolderService emailFolderService, ICsCryptoStorageService cryptoStorageService, ILoggerFactory factory, ISingleRmqBus singleRmqBus, IEmailFolderRepository emailFolderRepository, IEmailMessageRepository emailMessageRepository, IFileService fileService, IUserRepository userRepository, ISearchEmailService searchEmailService, IEmailMessageService emailMessageService, IEmailServerRepository emailServerRepository, ICache<string, GetEmailMessageResponse> cacheFolderMessages, IEmailServerIntegrationService emailServerIntegrationService, IUserEmailSettingsRepository userEmailSettingsRepository, IEmailDomainsService emailDomainsService, IUserService userService, ISystemClock clock, ISessionProvider sessionProvider, IEmailMessageSnoozeRepository emailMessageSnoozeRepository, IAddressBookService addressBookService, IImapServiceProvider imapServiceProvider, IEmailMessageSendItemsRepository emailMessageSendItemsRepository, IEmailMessageOutboxService emailMessageOutboxService, IMimeMessageBuilder mimeMessageBuilder, IUserEmailService userEmailService, IEmailMessageAutoActionsRepository emailMessageAutoActionsRepository, IEmailBlockedSenderRepository emailBlockedSenderRepository, ICustomerScopeAccessService customerScopeAccessService, IFilePreviewRepository filePreviewRepository, ISaslMechanismProvider saslMechanismProvider, IEmailTasksRegistrationService emailTasksRegistrationService, IEmailJunkFilterService? emailJunkFilterService = null, IUserEmailAuthFailureRepository? authFailureRepository = null)
		{
			// Makes legacy code-page encodings available through Encoding.GetEncoding on .NET,
			// which only ships Unicode and a few basic encodings by default.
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
			_emailTasksRegistrationService = emailTasksRegistrationService;
			_emailJunkFilterService = emailJunkFilterService;
			// With no explicit auth-failure repository, the user email repository is used when it
			// also implements that interface; otherwise the field stays null.
			_authFailureRepository = authFailureRepository ?? userEmailRepository as IUserEmailAuthFailureRepository;
		}

		private const int DefaultJunkThresholdPercent = 90;

        /// <summary>
        /// Copies one attachment of a message into the user's documents and returns the first
        /// document the upload produced, or null if none was added.
        /// </summary>
        public object SaveToDisk(long folderId, long messageId, User user, string fileName,
		                           long? directoryId = null, ApiContext context = null)
        {
	        ArgumentNullException.ThrowIfNull(user, nameof(user));
	        // Without a directory id the user's Mail directory is used; an explicit directory must
	        // pass a Manage rights check before any message data is read.
	        if (!directoryId.HasValue)
		        directoryId = _directoryService.GetDirectory(DirectoryType.Mail, user).Id;
	        else
		        _directoryService.CheckRightsToDirectory(directoryId.Value, user, AccessType.Manage);

	        var msg = _emailMessageService.GetMessage(messageId, user);
	        // The attachment is looked up by the loaded message's id, the given folder and the
	        // file name; a null result means no such attachment.
	        var att = _emailMessageService.GetAttachments(msg.Id, folderId, user, fileName);

	        if (att == null)
	        {
		        var id = msg.Id;
		        throw new ApiException(ApiStatusCode.NotFound, $"Attachment no found id:{id};fileName:{fileName};ExternalId:{msg.Uid}");
	        }

	        // Size is read from Stream.Length, so the attachment stream must support Length (a
	        // seekable stream) or the call throws.
	        var result = new FileResult
	        {
		        Stream = att.Stream, File = new FileDataModel
		        {
			        AccessModifier = FileAccessModifier.Private,
			        Description = att.FileName,
			        MimeType = att.MimeType,
			        OwnerId = user.Id,
			        Size = att.Stream.Length,
			        Name = att.FileName,
			        Timestamp = _clock.UtcNow.UtcDateTime
		        }
	        };

	        var docs = new List<DocumentDataModel>();
			// Upload reports the documents it creates by adding them to docs, which is why an
			// empty list is passed in and read afterwards.
			_documentService.Upload(new UploadDocumentRequest{ File = result, User = user, DirectoryId = directoryId.Value,
				Result = docs, Checks = FileUploadChecks.All, Rules = CopyRules.NewVersion, ApiContext = context});

	        return docs.FirstOrDefault();
        }

        private List<EmailMessageAttachment> GetEmailMessageAttachments(long id)
        {
            return _emailMessageRepository.GetEmailMessageAttachments(new List<long> { id });
        }

        /// <summary>
        /// Returns one page of messages plus total and unread counts; when a search context is
        /// present the folder set is first resolved and access-checked, and the result may come
        /// straight from the cache.
        /// </summary>
        public GetEmailMessageResponse GetMessages(GetEmailByEmailIdMessageRequest request)
        {
	        ArgumentNullException.ThrowIfNull(request, nameof(request));
	        var hashFilter = string.Empty;
	        var searchContext = request.SearchContext;
	        var user = request.User;
	        if (searchContext != null)
	        {
		        // The search fields and paging go into hashFilter so that different searches on
		        // the same folders get different cache keys.
		        hashFilter =
			        $"{searchContext.Query}_{searchContext.Body}_{searchContext.CompareType}_{searchContext.EndDate}_{searchContext.From}_{searchContext.To}_{searchContext.StartDate}_{searchContext.Subject}_{request.Offset}_{request.Size}_{searchContext.HasAttachments}";
		        if (searchContext.FolderIds != null && searchContext.FolderIds.Count > 0)
		        {
			        // With explicit search folder ids the filter becomes a fresh GUID, so the
			        // cache key never matches an earlier entry and this request is always served
			        // from the repository.
			        hashFilter = Guid.NewGuid().ToString();
		        }
		        else
		        {
			        // Each listed mailbox is expanded into its folders minus Spam, Trash, Drafts
			        // and SendItems; the first mailbox the user cannot access aborts the call with
			        // NotAcceptable.
			        if (request.UserEmailIds.FastAny())
			        {
				        if (!request.FolderIds.FastAny())
					        request.FolderIds = new List<long>();
				        foreach (var emailId in request.UserEmailIds)
				        {
					        if (!_userEmailService.HasRightsToEmail(emailId, request.User, AccessType.None))
					        {
						        var statusCode = ApiStatusCode.NotAcceptable;
						        throw new ApiException(statusCode, $"User {request.User.Id} does not have access rights to email {emailId}");
					        }

					        var folders = _emailFolderRepository.GetByEmailId(emailId);
					        request.FolderIds.AddRange(folders
						        .Where(f =>  f.Type != EmailFolderType.Spam && 
						                     f.Type != EmailFolderType.Trash &&
                                             f.Type != EmailFolderType.Drafts && 
						                     f.Type != EmailFolderType.SendItems)
						        .Select(x => x.Id));
				        }
			        }

			        // Duplicates are dropped because caller-supplied ids and the expanded mailbox
			        // folders can overlap; a null list stays null.
			        request.FolderIds = request.FolderIds?.Distinct().ToList();
			        // The search folder list is rebuilt from scratch; the branches below fill it
			        // from the explicit ids, the single FolderId, or all of the user's folders.
			        searchContext.FolderIds = new List<long>(request.FolderIds?.Count ?? 1);
			        if (request.FolderIds.FastAny())
			        {
				        foreach (var folderId in request.FolderIds)
				        {
					        CheckEmailFolder(folderId, user, request, searchContext);
				        }
			        }
			        else if (request.FolderId != null)
			        {
				        CheckEmailFolder(request.FolderId.Value, user, request, searchContext);
			        }
			        else
			        {
				        // The default search scope drops these six folder types; unlike the
				        // per-mailbox expansion above it keeps Drafts but also drops Junk, Pinned
				        // and Corporation.
				        var excludedFolderTypes = new HashSet<EmailFolderType>
				        {
					        EmailFolderType.Spam,
					        EmailFolderType.Trash,
					        EmailFolderType.SendItems,
					        EmailFolderType.Junk,
					        EmailFolderType.Pinned,
					        EmailFolderType.Corporation
				        };
				        var folders = _emailFolderService.GetEmailFolders(request.User)
					        .Where(x => !excludedFolderTypes.Contains(x.Value.Type));
				        searchContext.FolderIds.AddRange(folders.Select(x => x.Key));
			        }
		        }
	        }

	        // Thread collapsing defaults to true and is taken from the settings of the mailbox
	        // matching the user's own address, else the first shared mailbox, else left as true.
	        var collapseThreads = true;
	        var emailFolders = _userEmailService.GetSharedEmails(user);
	        var currentEmail = emailFolders.FirstOrDefault(x => x.Email == user.Email) ?? emailFolders.FirstOrDefault();

	        if (currentEmail != null)
	        {
		        collapseThreads = _emailFolderService.GetSettings(user, currentEmail.Id, emailFolders)
			        .Struct.ShowThreads;
	        }

	        // Must be set before the key is built, because CollapseThreads is part of the cache
	        // key.
	        request.CollapseThreads = collapseThreads;
	        // Example: user 7, offset 0, FolderId 12, no FolderIds, size 30 and no search give
	        // "7_0_12__30__" followed by sort field, sort order, "True" and the WithoutHtmlBody
	        // flag.
	        var key =
		        $"{user.Id}_{request.Offset}_{request.FolderId}_{string.Join("_", request.FolderIds ?? new List<long>())}_{request.Size}_{hashFilter}_{request.SortOrderField}_{request.SortOrder}_{request.CollapseThreads}_{request.WithoutHtmlBody}";
	        var data = _cacheFolderMessages[key];
	        // A cache hit returns before any refresh message is published or counts are read; this
	        // method only reads the cache and never stores into it.
	        if (data != null) return data;
	        var response = new GetEmailMessageResponse {Items = new List<EmailMessage>()};
	        if (searchContext != null && searchContext.HasQuery)
	        {
		        // A From or To filter forces IncludeChildren on for the search.
		        if (!(string.IsNullOrWhiteSpace(searchContext.From) && string.IsNullOrWhiteSpace(searchContext.To)) && !request.IncludeChildren)
		        {
			        request.IncludeChildren = true;
		        }

		        // The search result becomes the id filter for the counting and loading calls
		        // below, and the free-text query is then cleared on the context.
		        request.Ids = SearchMessages(request);
		        searchContext.Query = string.Empty;
		        // With no matching ids and no NeedContinue flag an empty response with zero counts
		        // is returned.
		        if (searchContext.NeedContinue == false && (request.Ids.Count == 0 && request.Ids.Count == 0))
		        {
			        return response;
		        }

		        var counters = _emailMessageRepository.GetUnreadCount(request);
		        response.Count = counters.TotalCount;
		        response.UnreadCount = counters.UnreadCount;
	        }
	        else
	        {
		        var message = request.Clone();
		        message.User = user;
		        // A clone of the request, carrying the user, is published on the bus to refresh
		        // the folder; the counts below are read from what is stored now rather than
		        // waiting for that refresh.
		        _singleRmqBus.Publish(new RefreshEmailFolderItemsMessage {Request = message});
		        var counters = _emailMessageRepository.GetUnreadCount(request);
		        response.Count = counters.TotalCount;
		        response.UnreadCount = counters.UnreadCount;
	        }

	        // Messages are loaded only when the count is positive; items flagged IsDeleted are
	        // left out of the response.
	        if (response.Count > 0)
	        {
		        var list = _emailMessageRepository.Get(request);
		        var deleleted = new List<EmailMessage>();
		        foreach (var item in list)
		        {
			        if (!item.IsDeleted)
			        {
				        response.Items.Add(item);
				        continue;
			        }

			        deleleted.Add(item);
		        }

		        if (deleleted.FastAny())
		        {
			        // Deleted items are passed on one call per folder: deleted items in folders 5,
			        // 5 and 9 lead to two DeleteLocalUids calls.
			        foreach (var gr in deleleted.GroupBy(x => x.FolderId))
			        {
				        DeleteLocalUids(gr.Select(x => x.Uid).ToList(), gr.Key, user, true);
			        }
		        }
	        }

	        return response;
        }

        /// <summary>
        /// Pages through the failed send items of one mailbox after checking it exists and the user
        /// has at least read-level rights on it.
        /// </summary>
        public GetErrorsFolderResponse GetErrors(long emailId, int offset, int size, SortMode sortOrder, Storage.Server.Contracts.Models.User user)
        {
	        if (user == null)
		        throw new ApiException(ApiStatusCode.NotAcceptable, "User is null");

	        using (var session = _sessionProvider.Get())
	        {
		        var email = _userEmailRepository.GetById(emailId, session);
		        if (email == null)
			        throw new ApiException(ApiStatusCode.NotFound, $"User email not found {emailId}");
		        if (!_userEmailService.HasRightsToEmail(email, user, AccessType.None))
			        throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have access rights to email {emailId}");

		        // Negative offsets become 0 and non-positive sizes become 30, so offset -5 with
		        // size 0 reads the first 30 failures.
		        var safeOffset = offset < 0 ? 0 : offset;
		        var safeSize   = size <= 0 ? 30 : size;
		        var items      = _emailMessageSendItemsRepository.GetFailures(emailId, safeOffset, safeSize, sortOrder, session);
		        // Count is the total number of failures for the mailbox, independent of the
		        // requested page.
		        var total      = _emailMessageSendItemsRepository.GetFailuresCount(emailId, session);

		        var response = new GetErrorsFolderResponse { Count = total, Items = new List<ErrorsFolderItemDto>(items.Count) };
		        foreach (var item in items)
			        response.Items.Add(MapErrorsFolderItem(item, email));
		        return response;
	        }
        }

        /// <summary>
        /// Removes one send item from the mail queue; this needs Manage rights on its mailbox,
        /// unlike reading or reopening failures.
        /// </summary>
        public void DeleteError(long sendItemId, Storage.Server.Contracts.Models.User user)
        {
	        if (sendItemId <= 0)
		        throw new ApiException(ApiStatusCode.BadRequest, "sendItemId is invalid");

	        using (var session = _sessionProvider.Get())
	        {
		        var item = _emailMessageSendItemsRepository.GetById(sendItemId, session);
		        if (item == null)
			        throw new ApiException(ApiStatusCode.NotFound, $"Send item not found {sendItemId}");

		        if (!_userEmailService.HasRightsToEmail(item.UserEmailId, user, AccessType.Manage))
			        throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user?.Id} does not have access rights to email {item.UserEmailId}");

		        // An event reminder can be removed only once its status is Success; other send
		        // types are deleted whatever their status.
		        if (item.Type == EmailMessageSendType.EventReminder && item.Status != EmailMessageSendState.Success)
			        throw new ApiException(ApiStatusCode.BadRequest, "Active event reminder cannot be deleted from the mail queue");

		        _emailMessageSendItemsRepository.Delete(new List<long> { sendItemId }, session);
	        }
        }

        /// <summary>
        /// Checks that a failed send item can be opened for editing and returns its id with the id
        /// of the stored message; nothing is changed.
        /// </summary>
        public ErrorsFolderEditResponse ReopenError(long sendItemId, Storage.Server.Contracts.Models.User user)
        {
	        ArgumentNullException.ThrowIfNull(user, nameof(user));
	        if (sendItemId <= 0)
		        throw new ApiException(ApiStatusCode.BadRequest, "sendItemId is invalid");

	        using (var session = _sessionProvider.Get())
	        {
		        var item = _emailMessageSendItemsRepository.GetById(sendItemId, session);
		        if (item == null)
			        throw new ApiException(ApiStatusCode.NotFound, $"Send item not found {sendItemId}");

		        if (!_userEmailService.HasRightsToEmail(item.UserEmailId, user, AccessType.None))
			        throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have access rights to email {item.UserEmailId}");

		        // Items with no linked stored message cannot be edited and are rejected with
		        // BadRequest.
		        if (!item.EmailMessageId.HasValue)
			        throw new ApiException(ApiStatusCode.BadRequest, "Элемент не поддерживает редактирование");

		        var message = _emailMessageRepository.GetByIds(new List<long> { item.EmailMessageId.Value }).FirstOrDefault();
		        if (message == null)
			        throw new ApiException(ApiStatusCode.NotFound, $"Message not found {item.EmailMessageId}");

		        // Rights are checked twice: on the send item's mailbox and on the message itself,
		        // both at read level.
		        if (!HasRights(user, message, AccessType.None))
			        throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have access rights to message {item.EmailMessageId}");

		        return new ErrorsFolderEditResponse { SendItemId = item.Id, EmailMessageId = item.EmailMessageId.Value };
	        }
        }
	}
}
