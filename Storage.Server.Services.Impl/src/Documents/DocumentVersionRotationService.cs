/*
 * Trims a document's stored versions. Rotate loads the document and passes its candidate versions
 * to the rotation policy twice: once by age against the current UTC time, and once against a
 * version limit. It deletes the selected version rows, then the stored files and previews of the
 * versions the repository reports as deleted, and finally publishes size and user-metric
 * recalculation messages. The version limit comes from the settings of a customer found through
 * the document's directory chain, or 99 when no customer can be found.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;

using Microsoft.Extensions.Logging;

using Storage.Server.Common.Consts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.Settings;

namespace Storage.Server.Services.Impl.Documents;

public sealed class DocumentVersionRotationService : IDocumentVersionRotationService
{
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentDirectoryRepository _directoryRepository;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
    private readonly IUserRepository _userRepository;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IFilePreviewRepository _filePreviewRepository;
    private readonly IFileService _fileService;
    private readonly ISingleRmqBus _bus;
    private readonly ILogger<DocumentVersionRotationService> _logger;

    /// <summary>
    /// Limit used when the document does not exist or no positive customer id can be found for it.
    /// </summary>
    private const int DefaultVersionsLimit = 99;

    public DocumentVersionRotationService(
        IDocumentRepository documentRepository,
        IDocumentDirectoryRepository directoryRepository,
        IDirectoryHierarchyRepository directoryHierarchyRepository,
        IUserRepository userRepository,
        ICustomerSettingsService customerSettingsService,
        IFilePreviewRepository filePreviewRepository,
        IFileService fileService,
        ISingleRmqBus bus,
        ILogger<DocumentVersionRotationService> logger)
    {
        _documentRepository = documentRepository;
        _directoryRepository = directoryRepository;
        _directoryHierarchyRepository = directoryHierarchyRepository;
        _userRepository = userRepository;
        _customerSettingsService = customerSettingsService;
        _filePreviewRepository = filePreviewRepository;
        _fileService = fileService;
        _bus = bus;
        _logger = logger;
    }

    /// <summary>
    /// Returns the number of deleted entries whose RevisionId is null; entries with a RevisionId
    /// are only reported in the log. Returns 0 when the document is missing, when nothing is
    /// selected, or when the repository deletes nothing, and in those cases no files are touched
    /// and no messages are published.
    /// </summary>
    public int Rotate(long documentId)
    {
        var document = GetDocument(documentId);
        if (document is null) return 0;

        var candidates = _documentRepository.GetRotationVersions(document.Id);
        var byAge = DocumentVersionRotationPolicy.SelectByAge(candidates, DateTime.UtcNow);
        var overLimit = DocumentVersionRotationPolicy.SelectOverLimit(candidates, byAge, ResolveLimit(document));
        var fileIds = byAge.Concat(overLimit).ToList();
        if (fileIds.Count == 0) return 0;

        // Preview records are read before the version rows are deleted, and are passed to the file
        // deletion step together with the deleted versions.
        var previewsFiles = _filePreviewRepository.GetByFileId(fileIds).ToList();

        var deletedVersions = _documentRepository.DeleteRotatedVersions(document.Id, fileIds);
        // From here on the code works from the versions the repository actually deleted, not from
        // fileIds, so stored files are removed only for rows that are gone.
        if (deletedVersions.Count == 0) return 0;

        DocumentVersionFiles.Delete(_fileService, _logger, document.Id, deletedVersions, previewsFiles);
        PublishRecalc(document);

        // Example: 5 entries deleted, 2 of them with a RevisionId, gives a return value of 3 and
        // DeletedRevisions=2 in the log.
        int removedVersionsCount = deletedVersions.Count(x => x.RevisionId is null);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Ротация версий. DocumentId={DocumentId}; ByAge={ByAge}; OverLimit={OverLimit}; DeletedVersions={DeletedVersions}; DeletedRevisions={DeletedRevisions}",
                document.Id, byAge.Count, overLimit.Count, removedVersionsCount, deletedVersions.Count - removedVersionsCount);
        }

        return removedVersionsCount;
    }

    public int GetVersionsLimit(long documentId)
    {
        var document = GetDocument(documentId);
        return document is null ? DefaultVersionsLimit : ResolveLimit(document);
    }

    private DocumentInfo GetDocument(long documentId)
        => _documentRepository.GetShort(new List<long> { documentId }).FirstOrDefault();

    private int ResolveLimit(DocumentInfo document)
    {
        var customerId = GetHistoryCustomerId(document);
        return customerId <= 0
            ? DefaultVersionsLimit
            : _customerSettingsService.Get(customerId).DocVersionsLimit;
    }

    /// <summary>
    /// Builds the list of the document directory's parents plus the directory itself. From that
    /// list it takes a Trash directory first, then a root directory (one with no ParentId), then
    /// the document's own directory. A Personal directory with a positive CustomerId gives that id
    /// directly. Otherwise the directory owner, or the document owner when no directory was found,
    /// is loaded and that user's CustomerId is used. Without a user it falls back to the
    /// directory's CustomerId, then to 0.
    /// </summary>
    private int GetHistoryCustomerId(DocumentInfo document)
    {
        var directories = new List<long>(_directoryHierarchyRepository.GetParents(document.DirectoryId)) { document.DirectoryId };
        var documentDirectories = _directoryRepository.GetByIds(directories);
        var directory = documentDirectories.FirstOrDefault(x => x.Type == DirectoryType.Trash)
            ?? documentDirectories.FirstOrDefault(x => !x.ParentId.HasValue)
            ?? documentDirectories.FirstOrDefault(x => x.Id == document.DirectoryId);
        if (directory is not null
            && directory.Type.HasFlag(DirectoryType.Personal)
            && directory.CustomerId > 0)
            return directory.CustomerId;

        var ownerId = directory?.OwnerId ?? document.OwnerId;
        var owner = ownerId > 0 ? _userRepository.Get(ownerId.Value) : null;
        return owner is not null ? owner.CustomerId : directory?.CustomerId ?? 0;
    }

    /// <summary>
    /// The user-metrics message is sent only when the document has a positive owner id.
    /// </summary>
    private void PublishRecalc(DocumentInfo document)
    {
        _bus.Publish(new RecalcDocumentSizeMessage { DocumentId = document.Id });
        if (document.OwnerId > 0)
            _bus.Publish(new CalcUserMetricsDocumentMessage { UserId = document.OwnerId.Value });
    }
}
