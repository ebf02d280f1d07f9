/*
 * Serves the version list of a document and lets users name and delete individual versions. Every
 * public method first runs GetDocument, which throws when the document is missing or the user
 * lacks the required right: Read for listing, Manage for naming and deleting. GetVersions and
 * SetName then query Write and Manage rights separately so that Map can fill in the per-version
 * capability flags. SetName supports retries through a RequestId and optimistic concurrency
 * through ExpectedRevision, and records an audit action only after a real update. Listing pages
 * with a cursor made of a timestamp and a file id.
 */
using Microsoft.Extensions.Logging;

using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.UserActions;

namespace Storage.Server.Services.Impl.Documents;

public sealed class DocumentVersionService : IDocumentVersionService
{
    private readonly IDocumentVersionRepository _versionRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentService _documentService;
    private readonly IUserActionService _userActionService;
    private readonly ILogger<DocumentVersionService> _logger;

    private const int DefaultPageSize = 20;
    private const int MaxPageSize = 100;
    /// <summary>
    /// Counted in Unicode scalar values (runes), not UTF-16 chars.
    /// </summary>
    private const int MaxNameLength = 255;
    /// <summary>
    /// Counted in UTF-16 chars.
    /// </summary>
    private const int MaxRequestIdLength = 64;

    public DocumentVersionService(
        IDocumentVersionRepository versionRepository,
        IDocumentRepository documentRepository,
        IDocumentService documentService,
        IUserActionService userActionService,
        ILogger<DocumentVersionService> logger)
    {
        _versionRepository = versionRepository;
        _documentRepository = documentRepository;
        _documentService = documentService;
        _userActionService = userActionService;
        _logger = logger;
    }

    public DocumentVersionPage GetVersions(GetDocumentVersionsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var document = GetDocument(request.DocumentId, request.User, AccessType.Read);
        var access = GetAccess(document.Id, request.User);
        // Example: Count 0 or less gives 20, Count 500 gives 100, Count 50 stays 50.
        var count = request.Count <= 0 ? DefaultPageSize : Math.Min(request.Count, MaxPageSize);
        var versions = _versionRepository.GetPage(new DocumentVersionPageRequest
        {
            DocumentId = document.Id,
            AfterTimestamp = ToUtcCursor(request.AfterTimestamp),
            AfterFileId = request.AfterFileId,
            Count = count + 1
        });
        var items = versions.Take(count).ToList();
        var lastItem = items.LastOrDefault();
        // Example: count 20 and 21 rows returned gives HasMore true, with the cursor taken from
        // the 20th item; the 21st row is not returned.
        var hasMore = versions.Count > count;
        return new DocumentVersionPage
        {
            Items = items.Select(x => Map(x, access)).ToList(),
            HasMore = hasMore,
            NextAfterTimestamp = hasMore && lastItem is not null
                ? DateTime.SpecifyKind(lastItem.Date, DateTimeKind.Utc)
                : null,
            NextAfterFileId = hasMore ? lastItem?.FileId : null
        };
    }

    public DocumentVersionItem SetName(SetDocumentVersionNameRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Name and RequestId are checked before any repository or rights call, so malformed input
        // fails with BadRequest first.
        var name = NormalizeName(request.Name);
        ValidateRequestId(request.RequestId);

        var document = GetDocument(request.DocumentId, request.User, AccessType.Manage);
        var access = GetAccess(document.Id, request.User);

        // A retry with an already recorded RequestId returns the version's current state and skips
        // the update and the audit.
        var repeatedVersion = GetRepeatedRequest(request);
        if (repeatedVersion is not null)
            return Map(repeatedVersion, access);

        var current = _versionRepository.GetByFileId(document.Id, request.FileId);
        // When the stored revision matches the expected one and the name is already the same,
        // nothing is written or audited.
        if (current?.MetadataRevision == request.ExpectedRevision && current.Name == name)
            return Map(current, access);

        var result = _versionRepository.SetName(new DocumentVersionNameUpdate
        {
            DocumentId = document.Id,
            FileId = request.FileId,
            Name = name,
            ExpectedRevision = request.ExpectedRevision,
            UserId = request.User.Id,
            RequestId = string.IsNullOrEmpty(request.RequestId) ? null : request.RequestId
        });
        // On Conflict the RequestId is looked up again, which returns the stored version when a
        // call with the same RequestId has been recorded by then; otherwise the version carried in
        // the result is returned.
        if (result.Status == DocumentVersionNameStatus.Conflict)
            return Map(GetRepeatedRequest(request) ?? result.Version!, access);
        EnsureNameUpdated(result, request);

        // The audit action type is chosen from the old and new names, both of which are passed
        // along with the action.
        _userActionService.Save(DocumentVersionAuditActions.Create(
            DocumentVersionAuditActions.GetNameActionType(current?.Name, name),
            document, request.FileId, request.User, current?.Name, name));

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Изменено название версии. DocumentId={DocumentId}; FileId={FileId}; UserId={UserId}; Revision={Revision}",
                document.Id, request.FileId, request.User.Id, result.Version!.MetadataRevision);
        }
        return Map(result.Version!, access);
    }

    /// <summary>
    /// Checks run in order: the version must exist (NotFound 53006), must not be current
    /// (BadRequest), and must not be in an edit session (Conflict 53007). A false result from the
    /// delete call is also reported as NotFound 53006.
    /// </summary>
    public void Delete(long documentId, long fileId, User user)
    {
        var document = GetDocument(documentId, user, AccessType.Manage);
        if ((_versionRepository.GetByFileId(document.Id, fileId) ?? throw new ApiException(ApiStatusCode.NotFound, 53006, "VersionNotFound")).IsCurrent)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Current version can not be deleted");
        }
        if (_documentRepository.GetVersionsInEditSession(document.Id, [fileId]).Count > 0)
        {
            throw new ApiException(ApiStatusCode.Conflict, 53007, "VersionInEditSession");
        }

        if (!_documentService.DeleteVersionDocument(document.Id, user, [fileId]))
        {
            throw new ApiException(ApiStatusCode.NotFound, 53006, "VersionNotFound");
        }
    }

    /// <summary>
    /// Existence is checked before rights, so a missing document gives NotFound 53002 rather than
    /// an access error.
    /// </summary>
    private DocumentInfo GetDocument(long documentId, User user, AccessType accessType)
    {
        ArgumentNullException.ThrowIfNull(user);
        var document = _documentRepository.GetShort([documentId]).FirstOrDefault();
        if (document is null)
        {
            throw new ApiException(ApiStatusCode.NotFound, 53002, "DocumentNotFound");
        }
        if (!_documentService.HasRightsToDocuments(user, accessType, [documentId]).Contains(documentId))
        {
            throw new AccessDeniedException($"user {user.Id} does not have {accessType} access to document {documentId}");
        }
        return document;
    }

    /// <summary>
    /// Makes two separate rights queries, one for Write and one for Manage.
    /// </summary>
    private VersionAccess GetAccess(long documentId, User user)
    {
        var ids = new List<long> { documentId };
        return new VersionAccess(
            _documentService.HasRightsToDocuments(user, AccessType.Write, ids).Contains(documentId),
            _documentService.HasRightsToDocuments(user, AccessType.Manage, ids).Contains(documentId));
    }

    /// <summary>
    /// Returns null when there is no RequestId or none is recorded. A recorded RequestId that was
    /// used for another operation, document or file gives a Conflict; a matching one reloads the
    /// version.
    /// </summary>
    private DocumentVersion? GetRepeatedRequest(SetDocumentVersionNameRequest request)
    {
        if (string.IsNullOrEmpty(request.RequestId))
            return null;

        var requestInfo = _versionRepository.GetRequest(request.User.Id, request.RequestId);
        if (requestInfo is null)
            return null;
        if (requestInfo.Operation != DocumentVersionOperation.SetName
            || requestInfo.DocumentId != request.DocumentId
            || requestInfo.ResultFileId != request.FileId)
        {
            throw new ApiException(ApiStatusCode.Conflict, $"RequestId {request.RequestId} already used for another operation");
        }

        return _versionRepository.GetByFileId(request.DocumentId, request.FileId)
            ?? throw new ApiException(ApiStatusCode.NotFound, 53006, "VersionNotFound");
    }

    private static void EnsureNameUpdated(DocumentVersionNameResult result, SetDocumentVersionNameRequest request)
    {
        // An Updated status without a version counts as NotFound. Any status not listed becomes
        // Conflict 53005 and carries the latest revision, if present, so the client can retry with
        // it.
        switch (result.Status)
        {
            case DocumentVersionNameStatus.Updated when result.Version is not null:
                return;
            case DocumentVersionNameStatus.Updated:
            case DocumentVersionNameStatus.NotFound:
                throw new ApiException(ApiStatusCode.NotFound, 53006, "VersionNotFound");
            case DocumentVersionNameStatus.DuplicateName:
                throw new ApiException(
                    ApiStatusCode.Conflict,
                    53004,
                    "DuplicateVersionName",
                    result.Version?.MetadataRevision);
            default:
                throw new ApiException(
                    ApiStatusCode.Conflict,
                    53005,
                    $"Version {request.FileId} metadata has changed",
                    result.Version?.MetadataRevision);
        }
    }

    /// <summary>
    /// Trims the input, and returns null for input that is null, empty or only whitespace, so a
    /// request like that clears the name. Example: a name of 255 emoji passes even though it holds
    /// 510 UTF-16 chars.
    /// </summary>
    private static string? NormalizeName(string? name)
    {
        var value = name?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;
        if (value.EnumerateRunes().Count() > MaxNameLength)
        {
            throw new ApiException(
                ApiStatusCode.BadRequest,
                53003,
                $"Version name is longer than {MaxNameLength} characters");
        }

        return value;
    }

    /// <summary>
    /// A Local value is converted to UTC; Utc and Unspecified values keep their clock time and are
    /// only marked as Utc.
    /// </summary>
    private static DateTime? ToUtcCursor(DateTime? value)
        => value is null
            ? null
            : value.Value.Kind == DateTimeKind.Local
                ? value.Value.ToUniversalTime()
                : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);

    private static void ValidateRequestId(string? requestId)
    {
        // A null RequestId passes this check.
        if (requestId?.Length > MaxRequestIdLength)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"RequestId is longer than {MaxRequestIdLength} characters");
        }
    }

    /// <summary>
    /// AuthorId falls back to OwnerId. CanView and CanDownload are always true and CanCopy is
    /// always false. CanName and CanRename/CanRemoveName are mutually exclusive depending on
    /// whether a name is set. CanDelete follows the same current-version rule that Delete enforces.
    /// </summary>
    private static DocumentVersionItem Map(DocumentVersion version, VersionAccess access)
    {
        var hasName = version.Name is not null;
        return new DocumentVersionItem
        {
            FileId = version.FileId,
            IsCurrent = version.IsCurrent,
            Name = version.Name,
            CreatedAt = DateTime.SpecifyKind(version.Date, DateTimeKind.Utc),
            AuthorId = version.AuthorId ?? version.OwnerId,
            Size = version.Size,
            Source = version.Source,
            RestoredFrom = version.RestoredFrom,
            MetadataRevision = version.MetadataRevision,
            Capabilities = new DocumentVersionCapabilities
            {
                CanView = true,
                CanDownload = true,
                CanCopy = false,
                CanRestore = access.CanWrite && !version.IsCurrent,
                CanName = access.CanManage && !hasName,
                CanRename = access.CanManage && hasName,
                CanRemoveName = access.CanManage && hasName,
                CanDelete = access.CanManage && !version.IsCurrent
            }
        };
    }

    private sealed class VersionAccess(bool canWrite, bool canManage)
    {
        public bool CanWrite { get; } = canWrite;
        public bool CanManage { get; } = canManage;
    }
}
