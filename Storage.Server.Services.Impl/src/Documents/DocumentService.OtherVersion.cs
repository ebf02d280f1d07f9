/*
 * Saves new content for existing documents and runs conversion and DLP requests around that. Both
 * save paths follow the same sequence: a DLP gate on the document's current file, then SaveFile to
 * store the new content as a separate file, then attaching that file to the document, then queuing
 * follow-up work (upload scan, preview, metrics, size recalculation, indexing). SaveExists writes
 * the document unconditionally and removes the new file if that write fails. SaveExistsIfCurrent
 * commits only while the document still points at the caller's expected file, and otherwise
 * removes the new file and throws Conflict. GetConvertedUri is separate: it posts a signed JSON
 * request to the document server and returns the converted file's URL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Common;
using Storage.Server.Contracts.Decimals;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Favorites;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Partner;
using Storage.Server.Contracts.Reads;
using Storage.Server.Contracts.Search;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Files.Utils;
using Storage.Server.Dal.Permissions.Extensions;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Dal.Reads;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Mappers;
using Storage.Server.Dal.UserHiddenEntities;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Api;
using Storage.Server.Services.Authorization;
using Storage.Server.Services.Common.Tasks;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Directories;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Dlp.Dto;
using Storage.Server.Services.Dlp.Services;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.ProhibitingPolicies.Converters;
using Storage.Server.Services.Impl.Rabbits;
using Storage.Server.Services.Impl.Users;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService : IDocumentService
{
	private readonly IDocumentRepository _documentRepository;

	private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

	private readonly IMessageSettingsService _messageSettingsService;

	private readonly IRoleService _roleService;

	private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;

	private readonly ILinkItemRepository _linkItemRepository;

	private readonly ISingleRmqBus _singleRmqBus;

	private readonly IFileRepository _fileRepository;

	private readonly ITaskRepository _taskRepository;

	private readonly ILogger _logger;

	private readonly IJwtManager _jwtManager;

	private readonly IFilePreviewRepository _filePreviewRepository;

	private readonly IUserActionService _userActionService;

	private readonly ICreatePathService _createPathService;

	private readonly IProhibitingPolicyCheckAccessService _prohibitingPolicyCheckAccessService;

	private readonly ISearchDocumentService _searchDocumentService;

	private readonly IUserFavoriteRepository _favoriteRepository;

	private readonly IFileService _fileService;

	private readonly IDirectoryService _directoryService;

	private readonly IUserReadRepository _userReadRepository;

	private readonly IRoleRepository _roleRepository;

	private readonly IUserRepository _userRepository;

	private readonly IAccessRightsService _accessRightsService;

	private readonly IFileDlpProcessingService _fileDlpProcessingService;

	private readonly IFileSharePendingRepository _fileSharePendingRepository;

	private readonly IDocumentOrchestrationService _documentOrchestrationService;

	private readonly ICustomerSettingsService _customerSettingsService;

	/// <summary>
	/// May be null; TryEnqueuePostUploadMessage checks it and logs a warning instead of throwing.
	/// </summary>
	private readonly IRabbitMqPublishQueueService _rabbitMqPublishQueueService;

	private const int MaxBatchDlpItems = 500;

	private readonly IUserHiddenEntitiesRepository _userHiddenEntitiesRepository;

	private readonly IDirectoriesRetentionPeriodSettingsRepository _directoriesRetentionPeriodSettingsRepository;

	private readonly Cache<long, byte[]> _previewCache = new Cache<long, byte[]>(2400);

	/// <summary>
	/// Stores every dependency as given without null checks. EnsureFileOperationAllowed,
	/// TryEnqueuePostUploadMessage and RequestDlpScan each return early when the service they need
	/// is null.
	/// </summary>
	public DocumentService(IDocumentRepository documentRepository, IDocumentDirectoryRepository documentDirectoryRepository, IMessageSettingsService messageSettingsService, IRoleService roleService, IDirectoryHierarchyRepository directoryHierarchyRepository, ILinkItemRepository linkItemRepository, ISingleRmqBus singleRmqBus, IFileRepository fileRepository, ITaskRepository taskRepository, ILogger<DocumentService> logger, IJwtManager jwtManager, IFilePreviewRepository filePreviewRepository, IUserActionService userActionService, ISearchDocumentService searchDocumentService, IUserFavoriteRepository favoriteRepository, IFileService fileService, IDirectoryService directoryService, IUserReadRepository userReadRepository, IRoleRepository roleRepository, IUserRepository userRepository, IAccessRightsService accessRightsService, IFileDlpProcessingService fileDlpProcessingService, IFileSharePendingRepository fileSharePendingRepository, ICreatePathService createPathService, IDocumentOrchestrationService documentOrchestrationService, ICustomerSettingsService customerSettingsService, IProhibitingPolicyCheckAccessService prohibitingPolicyCheckAccessService, IRabbitMqPublishQueueService rabbitMqPublishQueueService, IUserHiddenEntitiesRepository userHiddenEntitiesRepository, IDirectoriesRetentionPeriodSettingsRepository directoriesRetentionPeriodSettingsRepository)
	{
		_documentRepository = documentRepository;
		_documentDirectoryRepository = documentDirectoryRepository;
		_messageSettingsService = messageSettingsService;
		_roleService = roleService;
		_directoryHierarchyRepository = directoryHierarchyRepository;
		_linkItemRepository = linkItemRepository;
		_singleRmqBus = singleRmqBus;
		_fileRepository = fileRepository;
		_taskRepository = taskRepository;
		_logger = logger;
		_jwtManager = jwtManager;
		_filePreviewRepository = filePreviewRepository;
		_userActionService = userActionService;
		_searchDocumentService = searchDocumentService;
		_favoriteRepository = favoriteRepository;
		_fileService = fileService;
		_directoryService = directoryService;
		_userReadRepository = userReadRepository;
		_roleRepository = roleRepository;
		_userRepository = userRepository;
		_accessRightsService = accessRightsService;
		_fileDlpProcessingService = fileDlpProcessingService;
		_fileSharePendingRepository = fileSharePendingRepository;
		_createPathService = createPathService;
		_documentOrchestrationService = documentOrchestrationService;
		_customerSettingsService = customerSettingsService;
		_prohibitingPolicyCheckAccessService = prohibitingPolicyCheckAccessService;
		_rabbitMqPublishQueueService = rabbitMqPublishQueueService;
		_userHiddenEntitiesRepository = userHiddenEntitiesRepository;
		_directoriesRetentionPeriodSettingsRepository = directoriesRetentionPeriodSettingsRepository;
	}

	/// <summary>
	/// Stores the uploaded content as a new file and points doc at it. Steps run in order: DLP
	/// gate, file save, then a try block covering the permission check, optional PDF conversion,
	/// SaveDocument and indexing. Any exception in that block passes the new file id to
	/// DeleteUnlinkedCandidateFile and is rethrown. Work after the block is not covered, so a
	/// failure there leaves the document already linked to the new file.
	/// </summary>
	public void SaveExists(FileResult fileResult, User user, Device device, DocumentInfo doc, bool applyFileGroupValidation = false)
	{
		ArgumentNullException.ThrowIfNull(fileResult, "fileResult");
		ArgumentNullException.ThrowIfNull(doc, "doc");
		// With no user, module is null. IsDlpRequiredForAction(UploadOrModify, null) then returns
		// false, so EnsureFileOperationAllowed returns before any DLP check.
		Modules? module = user?.ApiContext?.Module;
		EnsureFileOperationAllowed(doc, module);
		FileAccessModifier modifier = FileAccessModifier.Private;
		long directoryId = doc.DirectoryId;
		FileDataModel file = fileResult.File;
		long? ownerId;
		// Without a user, the file takes the document's owner, or -1 if there is none. If a device
		// is passed, SaveFile replaces this with the negated device id.
		if (user == null)
		{
			FileDataModel fileDataModel = file;
			ownerId = doc.OwnerId;
			fileDataModel.OwnerId = ownerId.GetValueOrDefault(-1L);
		}
		// Zeroed so the FileEntity built in SaveFile gets Id 0 and not an id supplied by the
		// caller.
		file.Id = 0L;
		FileEntity fileEntity = SaveFile(fileResult, modifier, user, device, directoryId, applyFileGroupValidation);
		try
		{
			EnsureMyDocumentsPermission(directoryId);
			doc.FileId = fileEntity.Id;
			doc.Size = fileEntity.Size;
			doc.Date = DateTime.UtcNow;
			ownerId = doc.OfflineFileId;
			// Offline conversion is best effort. Its errors are only logged so the save can
			// continue. It runs before SaveDocument, with doc.FileId already set to the new file.
			if (ownerId.HasValue)
			{
				try
				{
					Convert(doc, "pdf", user);
				}
				catch (Exception exception)
				{
					_logger.LogError(exception, "{ExMessage}", exception.Message);
				}
			}
			DocumentInfo documentInfo = doc;
			// Cleared before saving. PublishFilePreviewCreateMessage below requests a preview for
			// the new content.
			documentInfo.PreviewFileId = default(long?);
			SaveDocument(doc);
			PublishDocument(doc);
		}
		catch (Exception ex)
		{
			DeleteUnlinkedCandidateFile(fileEntity.Id, ex);
			throw;
		}
		// Runs only after the document is saved. From here on, an exception no longer triggers
		// deletion of the new file.
		ScheduleUploadScan(fileEntity, doc.DirectoryId, user, doc.Id, module);
		PublishFilePreviewCreateMessage(new List<long> { doc.Id }, user?.Id, EntityTypes.Document);
		ownerId = doc.OwnerId;
		RecalcUserMetrics(ownerId.GetValueOrDefault(-1L));
		// Queued through TryEnqueuePostUploadMessage, which turns failures into a logged false and
		// never interrupts the save.
		TryEnqueuePostUploadMessage(new RecalcDocumentSizeMessage
		{
			DocumentId = doc.Id
		}, "RecalcDocumentSizeMessage", doc.Id, doc.FileId, doc.OwnerId);
	}

	/// <summary>
	/// Optimistic version of SaveExists. The new file is stored first, then TryCommitVersion
	/// receives the expected and new file ids. Example: the caller read FileId 10 and passes 10,
	/// but another writer has since committed 11. The commit returns false, the new file is
	/// deleted, and Conflict is thrown. The in-memory doc changes only after a successful commit.
	/// This path does not call SaveDocument or EnsureMyDocumentsPermission, and it ends by calling
	/// DeleteOldVersions.
	/// </summary>
	public void SaveExistsIfCurrent(FileResult fileResult, User user, Device device, DocumentInfo doc, long expectedCurrentFileId, bool applyFileGroupValidation = false)
	{
		ArgumentNullException.ThrowIfNull(fileResult, "fileResult");
		ArgumentNullException.ThrowIfNull(doc, "doc");
		Modules? module = user?.ApiContext?.Module;
		EnsureFileOperationAllowed(doc, module);
		if (user == null)
		{
			FileDataModel fileDataModel = fileResult.File;
			long? ownerId = doc.OwnerId;
			fileDataModel.OwnerId = ownerId.GetValueOrDefault(-1L);
		}
		fileResult.File.Id = 0L;
		FileEntity fileEntity = SaveFile(fileResult, FileAccessModifier.Private, user, device, doc.DirectoryId, applyFileGroupValidation);
		// One timestamp is used for both the commit and doc.Date, so the stored and returned dates
		// match.
		DateTime utcNow = DateTime.UtcNow;
		bool committed;
		try
		{
			committed = _documentRepository.TryCommitVersion(doc.Id, expectedCurrentFileId, fileEntity.Id, fileEntity.Size, utcNow);
		}
		catch
		{
			// An exception from the commit also removes the new file before being rethrown.
			TryDeleteCandidate(fileEntity.Id, doc.Id);
			throw;
		}
		if (!committed)
		{
			TryDeleteCandidate(fileEntity.Id, doc.Id);
			throw new ApiException(ApiStatusCode.Conflict, $"Document {doc.Id} current version has changed");
		}
		doc.FileId = fileEntity.Id;
		doc.Size = fileEntity.Size;
		doc.Date = utcNow;
		DocumentInfo documentInfo = doc;
		long? ownerId2 = default(long?);
		documentInfo.PreviewFileId = ownerId2;
		// Here the upload scan is scheduled before the offline conversion, whereas SaveExists
		// schedules it after the document is saved.
		ScheduleUploadScan(fileEntity, doc.DirectoryId, user, doc.Id, module);
		ownerId2 = doc.OfflineFileId;
		if (ownerId2.HasValue)
		{
			try
			{
				Convert(doc, "pdf", user);
			}
			catch (Exception exception)
			{
				// Failure is logged with both ids and does not undo the committed version.
				_logger.LogError(exception, "Не удалось пересоздать offline-версию после обновления. DocumentId={DocumentId}; FileId={FileId}", doc.Id, doc.FileId);
			}
		}
		PublishDocument(doc);
		PublishFilePreviewCreateMessage(new List<long> { doc.Id }, user?.Id, EntityTypes.Document);
		ownerId2 = doc.OwnerId;
		RecalcUserMetrics(ownerId2.GetValueOrDefault(-1L));
		TryEnqueuePostUploadMessage(new RecalcDocumentSizeMessage
		{
			DocumentId = doc.Id
		}, "RecalcDocumentSizeMessage", doc.Id, doc.FileId, doc.OwnerId);
		// Runs last, after every follow-up message has been queued.
		DeleteOldVersions(doc.Id);
	}

	/// <summary>
	/// Physically deletes a file that no document references. Its own errors are logged and
	/// swallowed, so the caller's original exception or Conflict is what propagates.
	/// </summary>
	private void TryDeleteCandidate(long fileId, long documentId)
	{
		try
		{
			_fileService.Delete(new List<long> { fileId }, physicalFileDeleting: true);
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Не удалось удалить неопубликованный файл-кандидат. DocumentId={DocumentId}; FileId={FileId}", documentId, fileId);
		}
	}

	/// <summary>
	/// Returns without checking when doc is null, when the DLP service is absent, when the document
	/// has no file (FileId &lt;= 0), or when IsDlpRequiredForAction says the action needs no check.
	/// SaveExists and SaveExistsIfCurrent pass no metadataOperation, so they go to EnsureAllowed.
	/// </summary>
	private void EnsureFileOperationAllowed(DocumentInfo doc, Modules? module = null, bool metadataOperation = false)
	{
		if (doc == null || _fileDlpProcessingService == null || doc.FileId <= 0)
		{
			return;
		}
		if (!IsDlpRequiredForAction(DlpScanActions.UploadOrModify, module))
		{
			return;
		}
		// Null when the directory cannot be resolved. The DLP service is still called with it.
		long? customerId = ResolveCustomerId(doc.DirectoryId);
		if (metadataOperation)
		{
			// For metadata operations, only a scan that is active, pending or in processing
			// blocks. A decision blocked by any other status is logged and allowed.
			FileDlpAccessDecision accessDecision = _fileDlpProcessingService.GetAccessDecision(doc.FileId, customerId, DlpScanActions.UploadOrModify, doc.Id);
			if (accessDecision == null || accessDecision.IsAllowed)
			{
				return;
			}
			if (!accessDecision.HasActiveScan && accessDecision.BlockingStatus.GetValueOrDefault() != FileDlpProcessingStatus.Pending && accessDecision.BlockingStatus.GetValueOrDefault() != FileDlpProcessingStatus.InProcessing)
			{
				if (_logger.IsEnabled(LogLevel.Information))
				{
					_logger.LogInformation("Metadata operation allowed despite DLP status {FileDlpProcessingStatus}: FileId={DocFileId}, DocumentId={DocId}, CustomerId={CustomerId}. Message={DecisionMessage}", accessDecision.BlockingStatus, doc.FileId, doc.Id, customerId, accessDecision.Message);
				}
				return;
			}
			// Reports the operation as accepted but not processed, with code 51006 and the
			// decision's message or a default text.
			throw new ApiException(ApiStatusCode.AcceptedButNotProcessed, 51006, accessDecision.Message ?? "Статус проверки файла не позволяет выполнить операцию.");
		}
		_fileDlpProcessingService.EnsureAllowed(doc.FileId, customerId, DlpScanActions.UploadOrModify, doc.Id);
	}

	/// <summary>
	/// Only documents larger than 2 bytes are indexed. A 0, 1 or 2 byte file skips indexing. A
	/// missing owner is sent as -1.
	/// </summary>
	private void PublishDocument(DocumentInfo doc)
	{
		if (doc.Size > 2)
		{
			TryEnqueuePostUploadMessage(new IndexingDocumentMessage
			{
				DocumentId = doc.Id,
				UserId = doc.OwnerId.GetValueOrDefault(-1L)
			}, "IndexingDocumentMessage", doc.Id, doc.FileId, doc.OwnerId);
		}
	}

	/// <summary>
	/// Returns false when the queue service is missing or Enqueue throws, logging a warning or an
	/// error with the operation and ids. Otherwise it returns Enqueue's own result. The context
	/// passes those ids along to the queue service.
	/// </summary>
	private bool TryEnqueuePostUploadMessage<TMessage>(TMessage message, string operation, long? documentId = null, long? fileId = null, long? userId = null) where TMessage : class
	{
		if (_rabbitMqPublishQueueService == null)
		{
			_logger.LogWarning("Внутренняя очередь RabbitMQ не зарегистрирована для post-upload операции. Operation={Operation}; MessageType={MessageType}; DocumentId={DocumentId}; FileId={FileId}; UserId={UserId}", operation, typeof(TMessage).Name, documentId, fileId, userId);
			return false;
		}
		try
		{
			RabbitMqPublishContext context = new RabbitMqPublishContext
			{
				Operation = operation,
				DocumentId = documentId,
				FileId = fileId,
				UserId = userId
			};
			return _rabbitMqPublishQueueService.Enqueue(message, context);
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Не удалось поставить некритичное RabbitMQ-сообщение после сохранения файла во внутреннюю очередь. Operation={Operation}; MessageType={MessageType}; DocumentId={DocumentId}; FileId={FileId}; UserId={UserId}", operation, typeof(TMessage).Name, documentId, fileId, userId);
			return false;
		}
	}

	/// <summary>
	/// Returns null for a missing or non-positive id, for a directory that GetDirectory returns as
	/// null, or when the lookup throws (logged as a warning). The int customer id widens to long.
	/// </summary>
	private long? ResolveCustomerId(long? directoryId)
	{
		if (!directoryId.HasValue || directoryId.GetValueOrDefault() <= 0)
		{
			return null;
		}
		try
		{
			int? customerId = _directoryService.GetDirectory(directoryId.Value)?.CustomerId;
			return customerId;
		}
		catch (Exception exception)
		{
			if (_logger.IsEnabled(LogLevel.Warning))
			{
				_logger.LogWarning("Не удалось определить организацию для директории {DirectoryId}: {ExMessage}", directoryId, exception.Message);
			}
			return null;
		}
	}

	/// <summary>
	/// Upload/modify and share need DLP only in the Bankbook module, while every other action
	/// always needs it. Example: (Share, null) gives false, and (any other action, null) gives
	/// true.
	/// </summary>
	private static bool IsDlpRequiredForAction(DlpScanActions action, Modules? module)
	{
		bool isUploadOrShare = action == DlpScanActions.UploadOrModify || action == DlpScanActions.Share;
		return !isUploadOrShare || module == Modules.Bankbook;
	}

	/// <summary>
	/// Builds a result saying the file is allowed, with no applicable profile, no active scan and
	/// nothing to enqueue, carrying the ids it was given.
	/// </summary>
	private static FileDlpScanCheckResult BuildBypassedScanResult(long? documentId, long fileId, long? directoryId, long? customerId, DlpScanActions action)
	{
		return new FileDlpScanCheckResult
		{
			Action = action,
			DocumentId = documentId,
			FileId = fileId,
			DirectoryId = directoryId,
			CustomerId = customerId,
			NeedScan = false,
			HasApplicableProfile = false,
			IsAllowed = true,
			HasActiveScan = false,
			ShouldEnqueue = false,
			Message = null
		};
	}

	/// <summary>
	/// Returns -1 for a null document. Otherwise it saves an in-progress ConvertDocument task,
	/// owned by the user or else the document owner (-1 if none), and publishes a message carrying
	/// that task. It returns the task id right away.
	/// </summary>
	public long Convert(DocumentInfo doc, string type, User user)
	{
		if (doc == null)
		{
			return -1L;
		}
		UserTask userTask = _taskRepository.Save(new UserTask
		{
			Status = UserTaskStatus.InProgress,
			Type = UserTaskType.ConvertDocument,
			UserId = user?.Id ?? doc.OwnerId.GetValueOrDefault(-1L)
		});
		_singleRmqBus.Publish(new ConvertDocumentMessage
		{
			DocumentId = doc.Id,
			Type = type,
			Task = userTask
		});
		return userTask.Id;
	}

	/// <summary>
	/// Sends the conversion request synchronously and returns the URL of the converted file. Both
	/// types must be non-empty. The body is wrapped as a "payload" claim and signed with
	/// _jwtManager. The token goes in the Authorization header and in body.Token, and the body is
	/// posted as UTF-8 JSON.
	/// </summary>
	public string GetConvertedUri(ConvertFile body)
	{
		ArgumentNullException.ThrowIfNull(body, "body");
		string url = _messageSettingsService.GetDefault<string>(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault);
		url += "/ConvertService.ashx";
		if (string.IsNullOrEmpty(body.FileType))
		{
			throw new ArgumentNullException("FileType", "Document's extension for conversion is not known");
		}
		if (string.IsNullOrEmpty(body.OutputType))
		{
			throw new ArgumentNullException("OutputType", "Extension for conversion is not known");
		}
		// Image outputs get 1000x1000 thumbnail settings and spreadsheets get a fit-to-page
		// layout. Any other output type is sent unchanged.
		switch (body.OutputType)
		{
		case "jpeg":
		case "jpg":
			body.Thumbnail = new ThumbnailData
			{
				Format = 3,
				Aspect = 1,
				First = false,
				Width = 1000,
				Height = 1000
			};
			break;
		case "png":
			body.Thumbnail = new ThumbnailData
			{
				Format = 4,
				Aspect = 1,
				First = false,
				Width = 1000,
				Height = 1000
			};
			break;
		case "xls":
		case "xlsx":
			body.SpreadsheetLayout = new SpreadsheetLayout
			{
				FitToHeight = 100,
				FitToWidth = 100,
				IgnorePrintArea = true
			};
			break;
		}
		HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
		httpWebRequest.Method = "POST";
		httpWebRequest.ContentType = "application/json";
		httpWebRequest.Accept = "application/json";
		Dictionary<string, object> payload = new Dictionary<string, object> { { "payload", body } };
		// The token is encoded before body.Token is assigned, so the signed payload is built from
		// the body at this point.
		string token = _jwtManager.Encode(payload);
		httpWebRequest.Headers.Add("Authorization", "Bearer " + token);
		body.Token = token;
		string json = JsonConvert.SerializeObject(body);
		byte[] bytes = Encoding.UTF8.GetBytes(json ?? "");
		httpWebRequest.ContentLength = bytes.Length;
		using (Stream stream = httpWebRequest.GetRequestStream())
		{
			stream.Write(bytes, 0, bytes.Length);
		}
		string responseFromServer;
		WebResponse response = null;
		Stream responseStream = null;
		try
		{
			// Only timeouts are retried, up to three GetResponse calls on the same request.
			// Example: three timeouts leave response null and end in a Timeout WebException. Any
			// other WebException becomes a BadRequest ApiException at once.
			int attempt = 0;
			int maxAttempts = 3;
			while (attempt < maxAttempts)
			{
				try
				{
					attempt++;
					response = httpWebRequest.GetResponse();
					responseStream = response.GetResponseStream();
					break;
				}
				catch (WebException ex)
				{
					if (ex.Status != WebExceptionStatus.Timeout)
					{
						throw new ApiException(ApiStatusCode.BadRequest, ex.Message, ex);
					}
				}
			}
			if (response == null)
			{
				throw new WebException("Timeout", WebExceptionStatus.Timeout);
			}
			if (responseStream == null)
			{
				throw new WebException("Could not get an answer");
			}
			using StreamReader streamReader = new StreamReader(responseStream);
			responseFromServer = streamReader.ReadToEnd();
		}
		finally
		{
			// Disposes the stream and response even when reading fails or an exception is thrown.
			responseStream?.Dispose();
			response?.Dispose();
		}
		return GetResponseUri(responseFromServer);
	}

	/// <summary>
	/// Always throws InvalidOperationException with a short reason. A name that does not parse,
	/// such as "abc", falls back to "unknown error". Because Enum.TryParse also accepts numbers,
	/// "99" parses even if no member has that value, and it reaches the default branch as
	/// "errorCode = 99".
	/// </summary>
	private static void ProcessResponseError(string errorCode)
	{
		if (!Enum.TryParse<ErrorCode>(errorCode, ignoreCase: true, out var result))
		{
			result = ErrorCode.FailedGettingDocument;
		}
		string arg;
		switch (result)
		{
		case ErrorCode.EncryptKey:
			arg = "user count exceed";
			break;
		case ErrorCode.TokenExpire:
			arg = "signature expire";
			break;
		case ErrorCode.TokenIsWrong:
			arg = "encrypt signature";
			break;
		case ErrorCode.UploadCountFiles:
			arg = "count files";
			break;
		case ErrorCode.UploadExtension:
			arg = "extension";
			break;
		case ErrorCode.UploadContentLength:
			arg = "upload length";
			break;
		case ErrorCode.UploadDocumentDNE:
			arg = "document signature";
			break;
		case ErrorCode.DatabaseInstallParameters:
			arg = "database";
			break;
		case ErrorCode.ConvertPassword:
			arg = "password";
			break;
		case ErrorCode.ConvertDownload:
			arg = "download";
			break;
		case ErrorCode.ConvertConvertation:
			arg = "convertation";
			break;
		case ErrorCode.ConvertTimeout:
			arg = "convertation timeout";
			break;
		case ErrorCode.FailedGettingDocument:
			arg = "unknown error";
			break;
		default:
			arg = "errorCode = " + errorCode;
			break;
		}
		throw new InvalidOperationException(arg);
	}

	/// <summary>
	/// A non-empty "error" field throws through ProcessResponseError. Otherwise "fileUrl" is
	/// returned only when "endConvert" is true. An unfinished conversion leaves the result empty
	/// and throws with the raw response.
	/// </summary>
	private static string GetResponseUri(string response)
	{
		if (string.IsNullOrEmpty(response))
		{
			throw new ArgumentException("Invalid param", "response " + response);
		}
		Newtonsoft.Json.Linq.JObject jObject = Newtonsoft.Json.Linq.JObject.Parse(response);
		if (jObject == null)
		{
			throw new WebException("Invalid answer format");
		}
		string text = jObject.Value<string>("error");
		if (!string.IsNullOrEmpty(text))
		{
			ProcessResponseError(text);
		}
		bool endConvert = jObject.Value<bool>("endConvert");
		string result = string.Empty;
		if (endConvert)
		{
			result = jObject.Value<string>("fileUrl");
		}
		else
		{
			jObject.Value<int>("percent");
		}
		if (string.IsNullOrEmpty(result))
		{
			throw new InvalidOperationException("Response contains empty url " + response);
		}
		return result;
	}

	/// <summary>
	/// Normalizes the upload and saves it through _fileService with status InProcess. The name is
	/// HTML-decoded and written back, e.g. "a&amp;amp;b.rtf" becomes "a&amp;b.rtf", and the limits
	/// apply to the decoded name. An owner is filled from the user only when none is set. With no
	/// user, a device overrides it with its negated id.
	/// </summary>
	public FileEntity SaveFile(FileResult fileResult, FileAccessModifier modifier, User user, Device device, long? directoryId, bool applyFileGroupValidation = false)
	{
		ArgumentNullException.ThrowIfNull(fileResult, "fileResult");
		FileDataModel file = fileResult.File;
		string name = WebUtility.HtmlDecode(file.Name);
		file.Name = name;
		if (user != null && file.OwnerId <= 0)
		{
			file.OwnerId = user.Id;
		}
		if (user == null && device != null)
		{
			file.OwnerId = -device.Id;
		}
		string text = file.MimeType;
		if (string.IsNullOrEmpty(text))
		{
			text = FileMimeType.GetMimeType(name);
		}
		// text/rtf is rewritten to application/rtf, and application/octet-stream is re-derived
		// from the file name.
		if (text == "text/rtf")
		{
			text = "application/rtf";
		}
		else if (text == "application/octet-stream")
		{
			text = FileMimeType.GetMimeType(name);
		}
		// The upload is allowed or rejected by the file name, not by the resolved MIME type.
		if (!FileMimeType.CanUploadDocByMimeType(name))
		{
			throw new ApiException(ApiStatusCode.Unprocessable, "Тип файла запрещён политикой хранения/квотой.");
		}
		// A null name passes this check because null > 500 is false.
		if (name?.Length > 500)
		{
			throw new ApiException(ApiStatusCode.BadRequest, $"File name too long {name.Length}");
		}
		FileEntity entity = new FileEntity
		{
			Id = file.Id,
			Name = name,
			MimeType = text,
			OwnerId = file.OwnerId,
			Size = fileResult.Stream.Length,
			Description = name,
			AccessModifier = (int)modifier,
			Status = FileStatus.InProcess,
			DirectoryId = directoryId
		};
		entity = _fileService.Save(new SaveFileServiceRequest
		{
			Item = entity,
			Stream = fileResult.Stream,
			User = user,
			ApplyFileGroupValidation = applyFileGroupValidation
		});
		return entity;
	}

	/// <summary>
	/// Publishes a DLP start message with SkipEnqueue set. It does nothing when the bus is absent
	/// or fileId &lt;= 0. A non-positive directory id is sent as null, and publish errors are only
	/// logged.
	/// </summary>
	private void RequestDlpScan(long fileId, long? directoryId, DlpScanActions action, long? documentId = null, long? customerId = null, User initiator = null)
	{
		if (_singleRmqBus == null || fileId <= 0)
		{
			return;
		}
		try
		{
			FileDlpProcessingStartMessage fileDlpProcessingStartMessage = new FileDlpProcessingStartMessage
			{
				FileId = fileId,
				DocumentId = documentId,
				DirectoryId = (directoryId.GetValueOrDefault() > 0) ? directoryId : null,
				CustomerId = customerId,
				Action = action,
				SkipEnqueue = true,
				InitiatorUserId = initiator?.Id
			};
			_singleRmqBus.Publish(fileDlpProcessingStartMessage);
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Не удалось инициировать DLP-проверку файла {FileId}.", fileId);
		}
	}
}
