/*
 * Holds the injected repositories and services shared by all parts of DocumentService, and saves
 * new file versions of existing documents. SaveExists stores the file first, then checks
 * permissions and updates the document, deleting the new file if any of those steps throws.
 * SaveExistsIfCurrent checks permissions before storing and commits only when the document's
 * current file is still the one the caller expected, deleting the candidate otherwise. After a
 * save, both paths queue an upload scan, a preview, a user metrics recalculation, indexing and a
 * size recalculation. The last two go through TryEnqueuePostUploadMessage, which logs and returns
 * false instead of throwing.
 */
using System.Security.Cryptography.X509Certificates;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Reads;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.UserHiddenEntities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.EnititiesEventsSubscription;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.Impl.Rabbits;
using Storage.Server.Services.RecognitionDocument;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Реализация бизнес-логики документов.
/// </summary>
public sealed partial class DocumentService : IDocumentService, IDisposable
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
    /// <summary>
    /// May be null; EnsureFileOperationAllowed skips all DLP checks when it is.
    /// </summary>
    private readonly IFileDlpProcessingService _fileDlpProcessingService;
    private readonly IFileSharePendingRepository _fileSharePendingRepository;
    private readonly IDocumentOrchestrationService _documentOrchestrationService;
    /// <summary>
    /// May be null; TryEnqueuePostUploadMessage logs a warning and drops the message when it is.
    /// </summary>
    private readonly IRabbitMqPublishQueueService _rabbitMqPublishQueueService;
    private readonly IUserHiddenEntitiesRepository _userHiddenEntitiesRepository;
    private readonly IDirectoriesRetentionPeriodSettingsRepository _directoriesRetentionPeriodSettingsRepository;
    private readonly IExternalLinkDocumentsRepository _externalLinkDocumentsRepository;
    private readonly ISubscribedEntitiesRepository _subscribedEntitiesRepository;
    private readonly IEntityVisibilityLossDetector _entityVisibilityLossDetector;
    private readonly IRecognitionDocumentService _recognitionDocumentService;
    private readonly Cache<long, byte[]> _previewCache = new(2400);
    private const int MaxBatchDlpItems = 500;

    /// <summary>
    /// Every dependency is stored as given, with no null checks here.
    /// </summary>
    public DocumentService(IDocumentRepository documentRepository,
                           IDocumentDirectoryRepository documentDirectoryRepository,
                           IMessageSettingsService messageSettingsService,
                           IRoleService roleService,
                           IDirectoryHierarchyRepository directoryHierarchyRepository,
                           ILinkItemRepository linkItemRepository,
                           ISingleRmqBus singleRmqBus,
                           IFileRepository fileRepository,
                           ITaskRepository taskRepository,
                           ILogger<DocumentService> logger,
                           IJwtManager jwtManager,
                           IFilePreviewRepository filePreviewRepository,
                           IUserActionService userActionService,
                           ISearchDocumentService searchDocumentService,
                           IUserFavoriteRepository favoriteRepository,
                           IFileService fileService,
                           IDirectoryService directoryService,
                           IUserReadRepository userReadRepository,
                           IRoleRepository roleRepository,
                           IUserRepository userRepository,
                           IAccessRightsService accessRightsService,
                           IFileDlpProcessingService fileDlpProcessingService,
                           IFileSharePendingRepository fileSharePendingRepository,
                           ICreatePathService createPathService,
                           IDocumentOrchestrationService documentOrchestrationService,
                           IProhibitingPolicyCheckAccessService prohibitingPolicyCheckAccessService,
                           IRabbitMqPublishQueueService rabbitMqPublishQueueService,
                           IUserHiddenEntitiesRepository userHiddenEntitiesRepository,
                           IDirectoriesRetentionPeriodSettingsRepository directoriesRetentionPeriodSettingsRepository,
                           IExternalLinkDocumentsRepository externalLinkDocumentsRepository,
                           ISubscribedEntitiesRepository subscribedEntitiesRepository,
                           IEntityVisibilityLossDetector entityVisibilityLossDetector,
                           IRecognitionDocumentService recognitionDocumentService)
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
        _prohibitingPolicyCheckAccessService = prohibitingPolicyCheckAccessService;
        _rabbitMqPublishQueueService = rabbitMqPublishQueueService;
        _userHiddenEntitiesRepository = userHiddenEntitiesRepository;
        _directoriesRetentionPeriodSettingsRepository = directoriesRetentionPeriodSettingsRepository;
        _externalLinkDocumentsRepository = externalLinkDocumentsRepository;
        _subscribedEntitiesRepository = subscribedEntitiesRepository;
        _entityVisibilityLossDetector = entityVisibilityLossDetector;
        _recognitionDocumentService = recognitionDocumentService;
    }

    /// <summary>
    /// Сохранение с добавлением версии
    /// </summary>
    public void SaveExists(FileResult fileResult, User user, Device device, DocumentInfo doc,
                           FileUploadChecks fileUploadChecks = FileUploadChecks.None,
                           ApiContext? context = null)
    {
        // doc - содержимое документа, в которое нужно вставить файл
        // fileResult - file с данными.
        ArgumentNullException.ThrowIfNull(fileResult);
        ArgumentNullException.ThrowIfNull(doc);

        // A null user gives a null module, so the DLP check below returns without checking.
        var module = user?.ApiContext?.Module;
        // This is a full, non-metadata check, run before anything is stored, so a block leaves no
        // file behind.
        EnsureFileOperationAllowed(doc, module, false);

        var modifier = FileAccessModifier.Additional;

        var requestDirectoryId = doc.DirectoryId;

        // Only an anonymous upload with no owner takes the document's owner, or -1 when the
        // document has none.
        if (user == null && fileResult.File.OwnerId == 0)
        {
            fileResult.File.OwnerId = doc.OwnerId ?? -1;
        }

        fileResult.File.Id = 0; //не нужно проставлять id в карточку документа

        var file = SaveFile(fileResult, modifier, user, device, requestDirectoryId, fileUploadChecks, context); //сначала сохраним сам файл
        // Any exception from here on deletes the just-stored file and is rethrown, so a failed
        // update leaves no unlinked file.
        try
        {
            EnsureMyDocumentsPermission(requestDirectoryId); //проверяем может ли пользователь работать с файловым хранилищем где создается документ
            // These fields change only the in-memory document until SaveDocument persists them.
            doc.FileId = file.Id;
            doc.Size = file.Size;
            doc.Date = DateTime.UtcNow;

            // A document with an offline copy gets a new pdf conversion queued. Conversion
            // failures are logged and do not undo the save.
            if (doc.OfflineFileId != null)
            {
                try
                {
                    Convert(doc, "pdf", user);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "{ExMessage}", e.Message);
                }
            }

            // The preview is cleared so the one requested below belongs to the new version.
            doc.PreviewFileId = null;
            SaveDocument(doc);

            PublishDocument(doc);
        }
        catch (Exception exception)
        {
            DeleteUnlinkedCandidateFile(file.Id, exception);

            throw;
        }

        // Scan, preview, metrics and recalculation run only after a successful update. They sit
        // outside the try, so failures here do not delete the stored file.
        ScheduleUploadScan(file, doc.DirectoryId, user, doc.Id, module);

        PublishFilePreviewCreateMessage([doc.Id], user?.Id);
        RecalcUserMetrics(doc.OwnerId ?? -1);

        SendRecalcEvent(doc);
    }

    private void SendRecalcEvent(DocumentInfo doc)
    {
        TryEnqueuePostUploadMessage(new RecalcDocumentSizeMessage { DocumentId = doc.Id },
                                    nameof(RecalcDocumentSizeMessage),
                                    doc.Id,
                                    doc.FileId,
                                    doc.OwnerId);
    }

    /// <inheritdoc />
    public void SaveExistsIfCurrent(FileResult fileResult, User user, Device device, DocumentInfo doc,
                                    long expectedCurrentFileId, bool applyFileGroupValidation = false,
                                    bool useOnlyTargetDirectoryQuota = false,
                                    ApiContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(fileResult);
        ArgumentNullException.ThrowIfNull(doc);

        var module = user?.ApiContext?.Module;
        EnsureFileOperationAllowed(doc, module, false);

        // As in SaveExists, the incoming id must not reach the entity SaveFile stores.
        fileResult.File.Id = 0;

        // Unlike SaveExists, the owner fallback runs after the id is cleared, but the result is
        // the same.
        if (user == null && fileResult.File.OwnerId == 0)
        {
            fileResult.File.OwnerId = doc.OwnerId ?? -1;
        }

        // Permission is checked before storing, so a denied caller leaves nothing to clean up.
        EnsureMyDocumentsPermission(doc.DirectoryId); //проверяем может ли пользователь работать с файловым хранилищем где создается документ

        var file = SaveFile(fileResult,
                            FileAccessModifier.Additional,
                            user,
                            device,
                            doc.DirectoryId,
                            applyFileGroupValidation.ToUploadChecks(useOnlyTargetDirectoryQuota),
                            context);

        // One timestamp is used for both the commit and the in-memory document.
        var savedAt = DateTime.UtcNow;

        bool committed;

        try
        {
            // The commit succeeds only if the document's current file is still
            // expectedCurrentFileId. E.g. expected 10 and current 10 commits; if another writer
            // already moved it to 11, this returns false.
            committed = _documentRepository.TryCommitVersion(doc.Id, expectedCurrentFileId, file.Id, file.Size, savedAt);
        }
        catch
        {
            // On any commit failure the candidate file is removed and the original exception
            // propagates.
            TryDeleteCandidate(file.Id, doc.Id);

            throw;
        }

        if (!committed)
        {
            TryDeleteCandidate(file.Id, doc.Id);

            // A lost race is reported as Conflict, after the candidate is removed.
            throw new ApiException(ApiStatusCode.Conflict, $"Document {doc.Id} current version has changed");
        }

        // The in-memory document is brought in line with the values passed to the commit; no
        // SaveDocument call follows.
        doc.FileId = file.Id;
        doc.Size = file.Size;
        doc.Date = savedAt;
        doc.PreviewFileId = null;

        // Unlike SaveExists, the scan is scheduled before the offline conversion.
        ScheduleUploadScan(file, doc.DirectoryId, user, doc.Id, module);

        if (doc.OfflineFileId != null)
        {
            try
            {
                Convert(doc, "pdf", user);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception,
                                 "Не удалось пересоздать offline-версию после обновления. DocumentId={DocumentId}; FileId={FileId}",
                                 doc.Id, doc.FileId);
            }
        }

        PublishDocument(doc);

        PublishFilePreviewCreateMessage([doc.Id], user?.Id);
        RecalcUserMetrics(doc.OwnerId ?? -1);

        SendRecalcEvent(doc);
        // Version rotation is scheduled only on this path, after every other follow-up.
        ScheduleVersionRotation(doc.Id);
    }

    /// <summary>
    /// Failures are logged and swallowed, so the caller sees the original exception or the conflict
    /// rather than a cleanup error.
    /// </summary>
    private void TryDeleteCandidate(long fileId, long documentId)
    {
        try
        {
            _fileService.Delete([fileId], true);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception,
                             "Не удалось удалить неопубликованный файл-кандидат. DocumentId={DocumentId}; FileId={FileId}",
                             documentId, fileId);
        }
    }

    /// <summary>
    /// Ставит документ в очередь на индексацию, если у него есть содержимое.
    /// </summary>
    private void PublishDocument(DocumentInfo doc)
    {
        // Documents of 2 bytes or less are not indexed, e.g. size 2 is skipped and size 3 is
        // queued.
        if (doc.Size <= 2)
        {
            return;
        }

        TryEnqueuePostUploadMessage(new IndexingDocumentMessage { DocumentId = doc.Id, UserId = doc.OwnerId ?? -1 },
                                    nameof(IndexingDocumentMessage),
                                    doc.Id,
                                    doc.FileId,
                                    doc.OwnerId);
    }

    /// <summary>
    /// Ставит некритичное сообщение во внутреннюю очередь RabbitMQ после сохранения файла.
    /// </summary>
    /// <returns>true, если сообщение поставлено в очередь.</returns>
    private bool TryEnqueuePostUploadMessage<TMessage>(TMessage message, string operation,
                                                       long? documentId = null, long? fileId = null,
                                                       long? userId = null)
        where TMessage : class
    {
        // The message type name is used only in log entries.
        var messageType = typeof(TMessage).Name;

        if (_rabbitMqPublishQueueService == null)
        {
            _logger.LogWarning(
                "Внутренняя очередь RabbitMQ не зарегистрирована для post-upload операции. Operation={Operation}; MessageType={MessageType}; DocumentId={DocumentId}; FileId={FileId}; UserId={UserId}",
                operation, messageType, documentId, fileId, userId);

            return false;
        }

        try
        {
            var publishContext = new RabbitMqPublishContext
            {
                Operation = operation,
                DocumentId = documentId,
                FileId = fileId,
                UserId = userId
            };

            // The result is the queue service's own answer; both callers in this code ignore it.
            return _rabbitMqPublishQueueService.Enqueue(message, publishContext);
        }
        catch (Exception exception)
        {
            // Enqueue failures are logged and reported as false, so a failed follow-up never fails
            // the upload that triggered it.
            _logger.LogError(exception,
                             "Не удалось поставить некритичное RabbitMQ-сообщение после сохранения файла во внутреннюю очередь. Operation={Operation}; MessageType={MessageType}; DocumentId={DocumentId}; FileId={FileId}; UserId={UserId}",
                             operation, messageType, documentId, fileId, userId);

            return false;
        }
    }
}
