/*
 * Saves a document version coming from an editor session. ResolveAuthors turns editor author ids
 * into known users or anonymous link ids. SaveVersion takes that result, finds the session's link,
 * checks write access and uploads the content. It then may store the changes package and registers
 * the version with monitoring. AddAuthor and AddUser fill one shared DocumentEditorAuthors object,
 * while EnsureWriteAccess, TryGetLinkWriteAccess and GetAnonymousWriteLink decide which link, if
 * any, is passed to the upload as its access link.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Services.AccessRights;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Services;

public sealed class DocumentEditorSaveService : IDocumentEditorSaveService
{
    private readonly ILocalDocumentService _localDocumentService;
    private readonly ILinkService _linkService;
    private readonly IUserRepository _userRepository;
    private readonly IDocumentService _documentService;
    private readonly ILinkItemRepository _linkItemRepository;
    private readonly IDocumentMonitoringService _documentMonitoring;
    private readonly ILogger<DocumentEditorSaveService> _logger;

    public DocumentEditorSaveService(ILocalDocumentService localDocumentService, ILinkService linkService,
        IUserRepository userRepository, IDocumentService documentService, ILinkItemRepository linkItemRepository,
        IDocumentMonitoringService documentMonitoring, ILogger<DocumentEditorSaveService> logger)
    {
        _localDocumentService = localDocumentService;
        _linkService = linkService;
        _userRepository = userRepository;
        _documentService = documentService;
        _linkItemRepository = linkItemRepository;
        _documentMonitoring = documentMonitoring;
        _logger = logger;
    }

    /// <inheritdoc />
    public DocumentEditorAuthors ResolveAuthors(IEnumerable<string>? changeAuthorIds,
        IEnumerable<string>? sessionUserIds)
    {
        // Author resolution collects into this one object. AddAuthor returns false for an id that
        // matches no user and no usable link, and each such id marks the author as unknown.
        var authors = new DocumentEditorAuthors();

        if (changeAuthorIds != null)
        {
            foreach (var authorId in changeAuthorIds)
            {
                if (!AddAuthor(authorId, authors))
                {
                    authors.HasUnknownAuthor = true;
                }
            }
        }
        else
        {
            // A null change author list means the editor named nobody, so the author is treated as
            // unknown rather than absent.
            authors.HasUnknownAuthor = true;
        }

        // Session users are added, but a failed lookup here is ignored. Only change authors can
        // set HasUnknownAuthor.
        foreach (var sessionUserId in sessionUserIds ?? Enumerable.Empty<string>())
        {
            AddAuthor(sessionUserId, authors);
        }

        // Drops nulls and keeps the first user per Id. For example, ids "5", "5", "7" give users 5
        // and 7. MonitoringAuthors is not filtered this way, so a repeated user stays there more
        // than once.
        var unique = authors.Users.Where(x => x != null).GroupBy(x => x.Id).Select(x => x.First()).ToList();
        authors.Users.Clear();
        authors.Users.AddRange(unique);

        return authors;
    }

    /// <inheritdoc />
    public DocumentDataModel? SaveVersion(DocumentEditorSaveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.Key))
        {
            throw new ArgumentException("Editor session key is not defined", nameof(request));
        }

        // At least one content source is required, and Content takes precedence over ContentUrl in
        // the upload below.
        if (request.Content == null && string.IsNullOrWhiteSpace(request.ContentUrl))
        {
            throw new ArgumentException("Document content is not defined", nameof(request));
        }

        // Without resolved authors the save goes ahead with no users, which in EnsureWriteAccess
        // means the session link itself must grant write.
        var authors = request.Authors ?? new DocumentEditorAuthors {HasUnknownAuthor = true};
        var authorUser = authors.PrimaryUser;
        var link = _linkService.GetLink(request.Key, authorUser);
        if (link == null)
        {
            throw new InvalidOperationException($"Версия из редактора не сохранена: ссылка не найдена. Key={request.Key}");
        }

        // Access is checked before any upload, so a denied author throws AccessDeniedException and
        // nothing is written. The returned link, possibly null, becomes the upload's accessLink.
        var writeLink = EnsureWriteAccess(link, authors, request.Key);
        // The upload's active flag is the inverse of SessionClosed, so an open session passes
        // true.
        var active = !request.SessionClosed;
        var result = request.Content != null
            ? _localDocumentService.UploadContent(request.Content, link.EntityId, authorUser,
                null, true, active, accessLink: writeLink, expectedCurrentFileId: link.Version, context: request.Context)
            : _localDocumentService.Upload(request.ContentUrl, link.EntityId, authorUser,
                null, true, active, accessLink: writeLink, expectedCurrentFileId: link.Version, context: request.Context);

        // Only the first returned item is used. An empty result leaves savedFile null, which skips
        // the changes package and registers version id 0.
        var savedFile = result.FirstOrDefault();

        // The changes package is stored only when the session closes and a file was saved. A
        // failure here is logged as a warning and does not undo the saved version.
        if (request.SessionClosed && savedFile != null && !string.IsNullOrWhiteSpace(request.ChangesUrl))
        {
            try
            {
                _localDocumentService.SaveVersionChanges(url: request.ChangesUrl,
                    documentId: link.EntityId, versionFileId: savedFile.FileId, user: authorUser);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Пакет изменений редактора не сохранён. DocumentId={DocumentId}; FileId={FileId}; Key={Key}",
                    link.EntityId, savedFile.FileId, request.Key);
            }
        }

        // Registration runs even when the upload returned nothing.
        RegisterVersion(request, authors, link, savedFile);

        return savedFile;
    }

    /// <summary>
    /// A numeric id is taken as a user id. Any other id is looked up as encrypted access info. A
    /// positive Date marks an anonymous link author and needs a positive LinkId; a zero Date with a
    /// positive UserId resolves to that user. Every other case returns false. For example, "42"
    /// gives user 42, and info with Date above 0 and LinkId 9 records anonymous link 9.
    /// </summary>
    private bool AddAuthor(string authorId, DocumentEditorAuthors authors)
    {
        if (long.TryParse(authorId, out var userId))
        {
            return AddUser(userId, authors);
        }

        var encryptAccess = _linkService.GetEncryptAccessInfo(authorId);
        if (encryptAccess?.Date > 0)
        {
            if (encryptAccess.LinkId <= 0)
            {
                return false;
            }

            authors.HasAnonymousAuthor = true;
            authors.AnonymousLinkIds.Add(encryptAccess.LinkId);
            authors.MonitoringAuthors.Add(DocumentMonitoringAuthor.ForAnonymous(authorId));
            return true;
        }

        return encryptAccess?.UserId > 0 && encryptAccess.Date == 0 && AddUser(encryptAccess.UserId, authors);
    }

    /// <summary>
    /// Returns false when the repository has no such user, so the caller can flag an unknown
    /// author. A found user goes into both Users and MonitoringAuthors.
    /// </summary>
    private bool AddUser(long userId, DocumentEditorAuthors authors)
    {
        var user = _userRepository.Get(userId);
        if (user == null)
        {
            return false;
        }

        authors.Users.Add(user);
        authors.MonitoringAuthors.Add(DocumentMonitoringAuthor.ForUser(user));
        return true;
    }

    private void RegisterVersion(DocumentEditorSaveRequest request, DocumentEditorAuthors authors,
        LinkItem link, DocumentDataModel? result)
    {
        // Monitoring receives VersionId 0 and no name when no file was saved, plus the full,
        // undeduplicated MonitoringAuthors list.
        _documentMonitoring.RegisterVersion(new DocumentVersionMonitoringRequest
        {
            CallbackKey = request.Key,
            DocumentId = link.EntityId,
            VersionId = result?.FileId ?? 0,
            SessionClosed = request.SessionClosed,
            Authors = authors.MonitoringAuthors,
            DocumentName = result?.Name,
            Link = link,
            Callback = request.Source,
            Context = request.Context
        });

        // The joined user id list is built only when Information logging is enabled.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Версия из редактора сохранена. DocumentId={DocumentId}; UserIds={UserIds}; Key={Key}",
                link.EntityId, string.Join(",", authors.Users.Select(x => x.Id)), request.Key);
        }
    }

    /// <summary>
    /// Each resolved user needs write rights on the document, either directly or through a link
    /// that still grants write. The first user with neither aborts the save with
    /// AccessDeniedException. The first link-based grant is kept for the upload. If any anonymous
    /// author is present, GetAnonymousWriteLink's result replaces that link.
    /// </summary>
    private LinkItem? EnsureWriteAccess(LinkItem link, DocumentEditorAuthors authors, string key)
    {
        LinkItem? writeLink = null;

        foreach (var authorUser in authors.Users)
        {
            var documents = _documentService.HasRightsToDocuments(authorUser, AccessType.Write, new List<long> {link.EntityId});
            if (documents.Contains(link.EntityId))
            {
                continue;
            }

            if (TryGetLinkWriteAccess(link, out var linkWriteAccess))
            {
                writeLink ??= linkWriteAccess;
                continue;
            }

            _logger.LogWarning("Сохранение версии из редактора запрещено. DocumentId={DocumentId}; UserId={UserId}; Key={Key}",
                link.EntityId, authorUser.Id, key);
            throw new AccessDeniedException($"user {authorUser.Id} does not have write access right to document {link.EntityId}");
        }

        if (authors.HasAnonymousAuthor)
        {
            return GetAnonymousWriteLink(link.EntityId, authors.AnonymousLinkIds, key);
        }

        if (authors.Users.Count == 0)
        {
            // With no resolved author the link itself must grant write access.
            if (!TryGetLinkWriteAccess(link, out var unknownWriteLink))
            {
                _logger.LogWarning("Сохранение версии из редактора запрещено: автор не определён. DocumentId={DocumentId}; Key={Key}",
                    link.EntityId, key);
                throw new AccessDeniedException($"unknown author does not have write access right to document {link.EntityId}");
            }

            return unknownWriteLink;
        }

        return writeLink;
    }

    /// <summary>
    /// Every anonymous link, as currently stored, must carry Write in its access type and grant
    /// write on the document. A single failing link rejects the whole save. A missing document
    /// counts as a failure for each link. The first passing link is returned.
    /// </summary>
    private LinkItem? GetAnonymousWriteLink(long documentId, IReadOnlyCollection<long> anonymousLinkIds, string key)
    {
        if (anonymousLinkIds == null || anonymousLinkIds.Count == 0)
        {
            return null;
        }

        var document = _documentService.GetDocuments(new List<long> {documentId}).FirstOrDefault();
        LinkItem? writableLink = null;
        foreach (var anonymousLinkId in anonymousLinkIds)
        {
            var anonymousLink = GetCurrentLink(anonymousLinkId);
            var linkStillHasWriteRight = anonymousLink != null &&
                                         anonymousLink.AccessType.HasRights(AccessType.Write) &&
                                         document != null &&
                                         _documentService.HasRightDocument(anonymousLink, document, AccessType.Write);

            if (!linkStillHasWriteRight)
            {
                _logger.LogWarning(
                    "Сохранение версии из редактора запрещено для анонимного автора: внешняя ссылка не даёт актуальное право записи. DocumentId={DocumentId}; Key={Key}; LinkId={LinkId}",
                    documentId, key, anonymousLinkId);
                throw new AccessDeniedException($"anonymous author does not have write access right to document {documentId}");
            }

            writableLink ??= anonymousLink;
        }

        return writableLink;
    }

    /// <summary>
    /// Re-reads the link by id so that a right revoked after the session started is seen. It falls
    /// back to the passed link if the repository returns nothing. Both the link's access type and
    /// the document service check must allow Write.
    /// </summary>
    private bool TryGetLinkWriteAccess(LinkItem? link, out LinkItem? writeLink)
    {
        writeLink = null;
        if (link == null)
        {
            return false;
        }

        var currentLink = GetCurrentLink(link.Id) ?? link;
        if (!currentLink.AccessType.HasRights(AccessType.Write) ||
            !_documentService.HasRightDocument(currentLink, link.EntityId, AccessType.Write))
        {
            return false;
        }

        writeLink = currentLink;
        return true;
    }

    private LinkItem? GetCurrentLink(long linkId)
    {
        _linkItemRepository.GetLink(linkId);
        return _linkItemRepository.GetLink(linkId);
    }
}
