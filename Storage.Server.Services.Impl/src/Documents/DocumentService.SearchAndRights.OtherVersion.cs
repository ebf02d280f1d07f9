/*
 * Implements the document operations for switching a document's current file version, renaming it,
 * checking name clashes, reading and paging searches of documents, and deciding whether a shared
 * link grants access to a document. The write operations check rights through
 * HasRightsToDocuments, change the repository, and then save a pair of user actions: one on the
 * document and an additional one on its parent directory. Reads narrow the requested ids to what
 * the user may see, map them through the directory service, and then apply per-directory
 * external-link flags. The paged search combines a repository LIKE query with batches from the
 * external search service.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Links.Entities;
using Storage.Server.Dal.Links.SearchModels;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.Users.Models;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.ExternalFileProviders;
using Storage.Server.Services.Impl.Files.Impl;
using Storage.Server.Services.Impl.Files.Impl.Internal;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Impl.Models;
using Storage.Server.Services.Impl.Response;
using Storage.Server.Services.Links;
using Storage.Server.Services.Messages.Interfaces.Services;
using Storage.Server.Services.Models.IntegrationServices;
using Storage.Server.Services.Storages;
using Storage.Server.Services.Tasks.AccessRightsTasks;
using Storage.Server.Services.TemporaryStream;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Services.Utils;
using File = System.IO.File;
using GetDocumentVersion = Storage.Server.Contracts.Entities.GetDocumentVersion;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
///     Операции над Документами
/// </summary>
public sealed partial class DocumentService : IDocumentService
{
    /// <summary>
    ///     Сменить актуальную версию документа
    /// </summary>
    /// <param name="id">Id документа</param>
    /// <param name="fileId">Id версии файла</param>
    /// <param name="user">Пользователь, выполняющий операцию</param>
    /// <returns></returns>
    public DocumentDataModel ChangeVersion(long id, long fileId, User user)
    {
        // Checks run in a fixed order: the document must exist, then the user needs Write rights,
        // then fileId must be one of the document's recorded versions; each failure throws an
        // ApiException with its own status code.
        ArgumentNullException.ThrowIfNull(user);

        var documentIds = new List<long> { id };
        var doc = _documentRepository.GetShort(documentIds)
            .FirstOrDefault();
        if (doc == null) throw new ApiException(ApiStatusCode.DocumentNotFound, $"Document not found {id}");

        if (!HasRightsToDocuments(user, AccessType.Write, documentIds).Any())
            throw new ApiException(ApiStatusCode.AccessDenied, $"Does not have access rights to document {id}");

        if (!_documentRepository.GetVersions(id).Any(x => x.FileId == fileId))
            throw new ApiException(ApiStatusCode.BadRequest, $"Document {id} does not have this version {fileId}");

        // The action is built before doc.FileId is reassigned below, so PrevFileId and OldValues
        // hold the file that was current before the switch.
        var userActionEnt = new UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.Document,
            EntityId = doc.Id,
            Type = UserActionType.EditContent,
            UserId = user.Id,
            CustomerId = user.CustomerId,
            Obj = new DocumentUserActionJson
            {
                Context = user.ApiContext,
                Document = doc,
                PrevFileId = doc.FileId,
                FileId = fileId,
                NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                {
                    {
                        UserActionJsonValueKeys.Current, [fileId.ToString()]
                    }
                },
                OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                {
                    {
                        UserActionJsonValueKeys.Current, [doc.FileId.ToString()]
                    }
                }
            }
        };
        // The clone is re-targeted at the parent directory and marked additional, so the change
        // also shows up in the directory's action history.
        var userActionAdd = userActionEnt.Clone();
        userActionAdd.EntityType = EntityTypes.Directory;
        userActionAdd.EntityId = doc.DirectoryId;
        userActionAdd.IsAdditional = true;

        doc.FileId = fileId;
        // Only when the repository returns no preview file id for the new version is a
        // preview-creation message published for the document.
        _documentRepository.ChangeVersion(fileId, id);
        var previewFileId = _documentRepository.ChangePreviewFileId(fileId, id);
        if (previewFileId == null)
        {
            PublishFilePreviewCreateMessage(new List<long> { doc.Id }, user?.Id, EntityTypes.Document);
        }
        _userActionService.Save(new List<UserActionData>(2) { userActionEnt, userActionAdd });
        return doc.Map();
    }

    /// <summary>
    /// Request.Id must be set: the null-forgiving .Value throws InvalidOperationException when Id
    /// is null. OnlyChildren asks the repository for the children of that directory, and each
    /// result is mapped for the requesting user.
    /// </summary>
    public List<DocumentDirectoryDataModel> GetSubDirectory(DocumentDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _documentDirectoryRepository.Get(new GetDocumentDirectory
        {
            Ids = [request.Id!.Value],
            Type = request.Type,
            User = request.User,
            OnlyChildren = true
        })
            .Select(x => x.Map(request.User))
            .ToList();
    }

    /// <summary>
    ///     Переименовать документ
    /// </summary>
    /// <param name="id"></param>
    /// <param name="name"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    public DocumentDataModel RenameDocument(long id, string name, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var ids = new List<long> { id };

        // Unlike ChangeVersion, rights are checked before existence, so a missing document the
        // user has no rights to is reported as access denied rather than not found.
        if (!HasRightsToDocuments(user, AccessType.Write, ids).FastAny())
            throw new AccessDeniedException($"user {user.Id} does not have access right to share document");
        var document = _documentRepository.GetShort(ids)
            .FirstOrDefault();
        if (document == null)
        {
            throw new ApiException(ApiStatusCode.DocumentNotFound);
        }
        EnsureFileOperationAllowed(document, user?.ApiContext?.Module, true);

        // The name must be free in the document's current directory; a clash throws Conflict
        // before anything is saved.
        if (_documentRepository.IsExistsInDirectory(document.DirectoryId, name))
            throw new ApiException(ApiStatusCode.Conflict, $"File with name {name} already exists in directory {document.DirectoryId}");

        // The old name is kept for the action record, which stores it alongside NewName.
        var oldName = document.Name;
        document.Name = name;
        // The stored hash is cleared when the name changes, and DeleteOldVersions runs for the
        // document right after the save.
        document.Hash = null;
        _documentRepository.Save(new List<DocumentInfo> { document }, false);
        DeleteOldVersions(document.Id);
        var userActionEnt = new UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.Document,
            EntityId = id,
            Type = UserActionType.Rename,
            UserId = user.Id,
            CustomerId = user.CustomerId,
            Obj = new DocumentUserActionJson
            {
                Name = oldName,
                Context = user?.ApiContext,
                Document = document,
                CustomerId = user.CustomerId,
                NewName = name
            }
        };
        var userActionAdd = userActionEnt.Clone();
        userActionAdd.EntityType = EntityTypes.Directory;
        userActionAdd.EntityId = document.DirectoryId;
        userActionAdd.IsAdditional = true;
        _userActionService.Save(new List<UserActionData> { userActionEnt, userActionAdd });
        return document.Map();
    }

    /// <summary>
    ///     Проверка наличия папок и документов в указанной папке
    /// </summary>
    public bool IsExistsInDirectory(long directoryId, string name, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Directory access is checked first, and denial throws instead of returning false, so
        // callers only see true or false for directories they can use.
        if (!_directoryService.HasRightsToDirectory(directoryId, user))
            throw new AccessDeniedException($"user {user.Id} does not have access right to directory {directoryId}");

        return _documentRepository.IsExistsInDirectory(directoryId, name);
    }

    /// <summary>
    ///     Получить документы по ИД
    /// </summary>
    /// <returns></returns>
    public List<DocumentDataModel> GetDocuments(DocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Every call is logged unless it is itself part of processing, even one with no ids; an
        // anonymous request is logged with user id -1.
        if (!request.IsProcessingAction)
        {
            _userActionService.Save(new List<UserActionData> {new UserActionData
            {
                UserId = request.User?.Id ?? -1,
                Type = UserActionType.Get,
                EntityType = EntityTypes.Directory,
                EntityId = request.DirectoryId,
                Date = DateTime.UtcNow,
                Obj = request,
                Description = "Получение массива документов"
            }});
        }

        if (!request.Ids.FastAny())
            return new List<DocumentDataModel>();
        var ids = request.Ids;

        // Three cases: NeedCheckRights applies full Read rights per document; otherwise a known
        // user keeps only documents whose directory is among the available directories; with no
        // user, the ids pass through unfiltered.
        if (request.NeedCheckRights)
        {
            ids = HasRightsToDocuments(request.User, AccessType.Read, request.Ids);
        }
        else if (request.User != null)
        {
            var shortDocs = _documentRepository.GetShort(ids);
            var accessibleDirectoryIds = _directoryService.GetAvailableDirectoryIds(shortDocs.Select(x => x.DirectoryId));
            ids = shortDocs.Where(x => accessibleDirectoryIds.Contains(x.DirectoryId))
                .Select(x => x.Id)
                .ToList();
        }

        // Read state is loaded for user -1 when the request has no user.
        var documents = _documentRepository.GetUserReads(request.User?.Id ?? -1, ids);


        var docs = _directoryService.MapDocumentDataModels(request.User, documents);

        Filter(docs);
        ApplyExternalLinksSettings(docs, request.User);
        return docs;
    }

    private void Filter(List<DocumentDataModel> docs)
    {
        var directories = new Dictionary<long, DocumentDirectoryDataModel>();
        var ids = docs.Select(x => x.DirectoryId).Distinct().ToList();
        if (ids.FastAny())
        {
            var childs = _directoryHierarchyRepository.GetChildren(ids);
            ids.AddRange(childs);
        }

        foreach (var doc in docs)
        {
            if (directories.TryGetValue(doc.DirectoryId, out var dir))
                doc.Path = new DirectoryShortParent
                { Id = dir.Id, Name = dir.Name, Parent = dir.Parent };
        }
    }

    /// <summary>
    ///     Поиск документов по ИД
    /// </summary>
    /// <returns></returns>
    public List<DocumentDataModel> SearchDocuments(DocumentRequest request)
    {
        return SearchDocumentsPage(request).Items.ToList();
    }

    /// <summary>
    ///     Страничный поиск документов по ИД.
    /// </summary>
    public PagingResult<DocumentDataModel> SearchDocumentsPage(DocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.User);

        // The page is clamped: a null Size becomes 20, and the result is limited to 0..1000. For
        // example, Size 5000 gives 1000 and Size -3 gives 0. A negative Offset becomes 0.
        var offset = Math.Max(0, request.Offset ?? 0);
        var size = Math.Min(1000, Math.Max(0, request.Size ?? 20));
        // This one map is passed to every GetAvailableDirectoryIds call in this search, for the
        // requested directory and each external batch alike.
        var directoryAccessMap = new Dictionary<long, bool>();
        var scopeDirectoryIds = new List<long>();

        // The local function reads scopeDirectoryIds when it is called, so it sees the
        // de-duplicated list assigned below, not the list as it was at this point.
        GetDocument CreateRepositoryRequest() =>
            new()
            {
                DirectoryIds = scopeDirectoryIds.ToArray(),
                User = request.User,
                SortField = request.SortField,
                SortOrder = request.SortOrder,
                IncludeHidden = request.IncludeHidden,
                ExcludedDirectoryTypes = request.ExcludedDirectoryTypes,
                ExcludedDirectoryRootIds = request.ExcludedDirectoryRootIds
            };


        // Without a DirectoryId the scope list stays empty. With one, an inaccessible directory
        // returns an empty page; otherwise the scope is that directory, plus the shared-by-me or
        // shared-with-me directories for those special types, plus all children of the gathered
        // ids.
        if (request.DirectoryId.HasValue)
        {
            var availableDirectories = _directoryService.GetAvailableDirectoryIds([request.DirectoryId.Value], directoryAccessMap);
            if (!availableDirectories.Contains(request.DirectoryId.Value))
            {
                return new PagingResult<DocumentDataModel>
                {
                    Items = new List<DocumentDataModel>(0),
                    Offset = offset,
                    TotalCount = 0
                };
            }
            var directory = _directoryService.GetDirectory(request.DirectoryId.Value);
            switch (directory.Type)
            {
                case DirectoryType.SharedByMe:
                    var shared = _documentDirectoryRepository.GetSharedByMe(request.User);
                    scopeDirectoryIds.AddRange(shared);
                    break;
                case DirectoryType.SharedWithMe:
                    scopeDirectoryIds.AddRange(_documentDirectoryRepository.GetSharedToMe(request.User));
                    break;
            }

            scopeDirectoryIds.Add(request.DirectoryId.Value);
            scopeDirectoryIds.AddRange(_directoryHierarchyRepository.GetChildren(scopeDirectoryIds));
        }

        scopeDirectoryIds = scopeDirectoryIds.Distinct().ToList();
        var repositoryRequest = CreateRepositoryRequest();
        repositoryRequest.Like = request.Like;
        repositoryRequest.Size = size;
        repositoryRequest.Offset = offset;
        var filteredDocs = _documentRepository.Search(repositoryRequest);
        // External full-text search is used only when the field is not Name, the LIKE text is not
        // blank, and the repository page came back short. Otherwise TotalCount is just the number
        // of items on this page.
        var useExternalSearch = request.Field != SearchField.Name && !string.IsNullOrWhiteSpace(request.Like) && filteredDocs.Count < size;
        long totalCount = useExternalSearch
            ? _documentRepository.CountSearch(repositoryRequest)
            : filteredDocs.Count;

        if (useExternalSearch)
        {
            var processedExternalDocumentIds = new HashSet<long>();
            // External matches continue the repository result set. For example, with Offset 60,
            // Size 20 and 45 repository matches, the page starts empty and skipCount is 15, so the
            // first 15 usable external matches are skipped. With Offset 40 instead, skipCount is 0
            // and the 5 repository items are topped up from external results.
            var skipCount = Math.Max(0L, offset - totalCount);
            long matchedExternalCount = 0;
            var externalSearchOffset = 0;
            while (true)
            {
                // Results are fetched in batches of 200, and the HashSet drops null items and ids
                // already seen in earlier batches.
                var externalResult = _searchDocumentService.Search(request.Like, request.User.Id, request.Field, externalSearchOffset, 200);
                var externalIds = externalResult.Items
                    .Where(x => x != null && processedExternalDocumentIds.Add(x.Id))
                    .Select(x => x.Id)
                    .ToArray();
                if (externalIds.Length > 0)
                {
                    var externalRequest = CreateRepositoryRequest();
                    externalRequest.Ids = externalIds;
                    externalRequest.Offset = 0;
                    externalRequest.Size = externalIds.Length;
                    var externalDocuments = _documentRepository.Get(externalRequest)
                        .GroupBy(x => x.Id)
                        .ToDictionary(x => x.Key, x => x.First());
                    var availableDirectories = _directoryService.GetAvailableDirectoryIds(externalDocuments.Values.Select(x => x.DirectoryId), directoryAccessMap);
                    var filteredExistingRequest = CreateRepositoryRequest();
                    filteredExistingRequest.Ids = externalIds;
                    filteredExistingRequest.Like = request.Like;
                    filteredExistingRequest.Offset = 0;
                    filteredExistingRequest.Size = externalIds.Length;
                    // These ids also match the LIKE query in the repository, so CountSearch
                    // already counted them; they are excluded to avoid counting or showing them
                    // twice.
                    var filteredExisting = _documentRepository.Get(filteredExistingRequest)
                        .Select(x => x.Id)
                        .ToHashSet();

                    foreach (var externalId in externalIds)
                    {
                        // An external id is skipped when the repository does not return it for
                        // this scope, when its directory is not available to the user, or when it
                        // is already a repository match.
                        if (!externalDocuments.TryGetValue(externalId, out var externalDoc)
                            || !availableDirectories.Contains(externalDoc.DirectoryId)
                            || filteredExisting.Contains(externalId))
                        {
                            continue;
                        }

                        // Every usable match is counted, but it is added only once the skip point
                        // is reached and while the page still has room.
                        if (skipCount <= matchedExternalCount && filteredDocs.Count < size)
                        {
                            filteredDocs.Add(externalDoc);
                        }

                        matchedExternalCount++;
                    }
                }

                // The loop stops when the page is full or when the service returns fewer than 200
                // source items, which signals its last batch. So matchedExternalCount covers only
                // the batches fetched up to that point.
                if (filteredDocs.Count == size || externalResult.SourceCount < 200)
                {
                    break;
                }

                externalSearchOffset += 200;
            }

            totalCount += matchedExternalCount;
        }

        var docs = _directoryService.MapDocumentDataModels(request.User, filteredDocs);


        ApplyExternalLinksSettings(docs, request.User);
        return new PagingResult<DocumentDataModel>
        {
            Items = docs,
            Offset = offset,
            TotalCount = totalCount
        };
    }

    /// <summary>
    /// Settings are fetched once for all distinct directories. A document whose directory has no
    /// entry keeps its existing IsEnabledExternalLinks value.
    /// </summary>
    private void ApplyExternalLinksSettings(List<DocumentDataModel> documents, User currentUser)
    {
        if (!documents.FastAny())
        {
            return;
        }

        var directoryIds = documents.Select(x => x.DirectoryId).Distinct().ToList();
        var settings = _directoryService.GetExternalLinksSettings(directoryIds, currentUser);
        if (!settings.FastAny())
        {
            return;
        }

        foreach (var document in documents)
        {
            if (settings.TryGetValue(document.DirectoryId, out var enabled))
            {
                document.IsEnabledExternalLinks = enabled;
            }
        }
    }

    public bool HasRightDocument(string uid, DocumentInfo doc, AccessType type)
    {
        if (string.IsNullOrEmpty(uid))
        {
            return false;
        }

        // The link is looked up by uid with Read access whatever type was asked for; the requested
        // type is checked afterwards by the overload that takes a LinkItem.
        var contextLink = _linkItemRepository.GetLink(uid, AccessType.Read);
        if (contextLink == null)
        {
            return false;
        }

        return HasRightDocument(contextLink, doc, type);
    }

    public bool HasRightDocument(LinkItem contextLink, long docId, AccessType type)
    {
        // If no document is found, doc is null and the overload below throws
        // ArgumentNullException.
        var doc = GetDocuments(new List<long>(1) { docId }).FirstOrDefault();

        return HasRightDocument(contextLink, doc, type);
    }

    public bool HasRightDocument(LinkItem contextLink, DocumentInfo doc, AccessType type)
    {
        ArgumentNullException.ThrowIfNull(contextLink);
        ArgumentNullException.ThrowIfNull(doc);

        // A Denied link refuses everything, before the entity type is looked at.
        if (contextLink.AccessType == AccessType.Denied)
            return false;

        var hasRight = false;
        switch (contextLink.EntityType)
        {
            case EntityTypes.Document:
                // For a document link, access relies on the AccessType enum order: the link's
                // level must be at least the requested one. For example, a Write link satisfies a
                // Read request.
                if (contextLink.EntityId == doc.Id && contextLink.AccessType >= type)
                    return true;

                break;
            case EntityTypes.Directory:
                // A directory link covers documents in that directory or in any directory IsChild
                // reports as below it, and the final decision is left to HasRightToDirectory.
                // Links to any other entity type grant nothing.
                if (contextLink.EntityId == doc.DirectoryId ||
                    _directoryService.IsChild(contextLink.EntityId, doc.DirectoryId))
                    if (_directoryService.HasRightToDirectory(contextLink, doc.DirectoryId, type))
                        hasRight = true;

                break;
        }

        return hasRight;
    }
}
