using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
///     Страничный поиск документов (from DocumentService.SearchAndRights.OtherVersion.cs, the only piece that has it; its content
///     search goes through ReadContentMatches and the field conditions of this version's search index).
/// </summary>
public sealed partial class DocumentService
{
    /// <summary>
    ///     Страничный поиск документов по ИД.
    /// </summary>
    public PagingResult<DocumentDataModel> SearchDocumentsPage(DocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.User);

        // Offset is floored at 0. Size defaults to 20 and is clamped to 0..1000.
        var offset = Math.Max(0, request.Offset ?? 0);
        var size = Math.Min(1000, Math.Max(0, request.Size ?? 20));
        // The same map is passed to every availability lookup in this request.
        var directoryAccessMap = new Dictionary<long, bool>();
        var scopeDirectoryIds = new List<long>();

        // The request's filters go on to every repository request through SearchClosure.CreateGetDocument: the scope's
        // folders join the folder's below, its computed types (Favorites, Recent) go as they are; rights are read as the
        // closure asks: read access, the admin's customers as the folder search has them, and the special folders (the
        // internal documents root, as the folder search's readable root, and the system module folder) the user may read.
        var filters = new SearchClosure
        {
            request = request,
            service = this,
            adminScope = _directoryService.GetAdminSearchScope(request.User),
            scope = _directoryService.ResolveSearchScope(request.User, request.DirectoryId, request.SearchScope, request.CustomScopesDirectory, directoryAccessMap),
            excludedRootIds = request.ExcludedDirectoryRootIds,
            nameMask = DocumentNameMask.Parse(request.Name),
            createdRange = new SearchDateRange(request.CreationDate, request.CreationDateFrom, request.CreationDateTo),
            modifiedRange = new SearchDateRange(request.ModificationDate, request.ModificationDateFrom, request.ModificationDateTo),
            ownerIds = request.Owner.GetIncludedOwnerIds(request.User.Id, request.OwnerIds)
        };
        filters.readableSpecialDirectoryIds = new[] { DirectoryType.InternalDocuments, DirectoryType.SYSTEM_MODULE_DIRECTORY }
            .SelectMany(filters.GetSpecialDirectories)
            .Where(filters.CanReadDirectory)
            .Select(x => x.Id)
            .ToArray();
        scopeDirectoryIds.AddRange(filters.scope.DirectoryIds);

        GetDocument CreateRepositoryRequest()
        {
            var filtered = filters.CreateGetDocument();
            filtered.DirectoryIds = scopeDirectoryIds.ToArray();
            return filtered;
        }

        if (request.DirectoryId.HasValue)
        {
            var availableDirectories = _directoryService.GetAvailableDirectoryIds([request.DirectoryId.Value], directoryAccessMap);
            // An unavailable directory yields an empty page instead of an error.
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
            // The shared directory types widen the scope to the shared directories. Any other type
            // searches only itself and its children.
            switch (directory.Type)
            {
                case DirectoryType.SharedByMe:
                    scopeDirectoryIds.AddRange(_documentDirectoryRepository.GetSharedByMe(request.User));
                    break;
                case DirectoryType.SharedAccess:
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
        if (!string.IsNullOrWhiteSpace(request.Contents))
        {
            // A content search keeps only the documents the search index matched.
            repositoryRequest.Ids = ReadContentMatches(request, 200).ToArray();
        }

        var filteredDocs = _documentRepository.Search(repositoryRequest);
        // Full-text search is used only for non-name fields with a non-blank Like, and only when the
        // local page came back short.
        var useExternalSearch = request.Field != SearchField.FileName && !string.IsNullOrWhiteSpace(request.Like) && filteredDocs.Count < size;
        long totalCount = useExternalSearch
            ? _documentRepository.CountSearch(repositoryRequest)
            : filteredDocs.Count;

        if (useExternalSearch)
        {
            var processedExternalDocumentIds = new HashSet<long>();
            // Local matches fill the first result positions, so external matches are skipped until
            // the offset is passed.
            var skipCount = Math.Max(0L, offset - totalCount);
            long matchedExternalCount = 0;
            var externalSearchOffset = 0;
            var conditions = new List<SearchFieldCondition>(1)
            {
                new()
                {
                    Field = request.Field,
                    Value = request.Like,
                    AsPhrase = request.ExactMatch,
                },
            };
            while (true)
            {
                // External results are read in pages of 200; ids already seen are dropped.
                var externalResult = _searchDocumentService.Search(conditions, request.User.Id, externalSearchOffset, 200);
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
                    // Several rows per id are collapsed into one, keeping the first.
                    var externalDocuments = _documentRepository.Get(externalRequest)
                        .GroupBy(x => x.Id)
                        .ToDictionary(x => x.Key, x => x.First());
                    var availableDirectories = _directoryService.GetAvailableDirectoryIds(externalDocuments.Values.Select(x => x.DirectoryId), directoryAccessMap);
                    // Ids that already match Like locally were returned by the local search.
                    var filteredExistingRequest = CreateRepositoryRequest();
                    filteredExistingRequest.Ids = externalIds;
                    filteredExistingRequest.Like = request.Like;
                    filteredExistingRequest.Offset = 0;
                    filteredExistingRequest.Size = externalIds.Length;
                    var filteredExisting = _documentRepository.Get(filteredExistingRequest)
                        .Select(x => x.Id)
                        .ToHashSet();

                    foreach (var externalId in externalIds)
                    {
                        if (!externalDocuments.TryGetValue(externalId, out var externalDoc)
                            || !availableDirectories.Contains(externalDoc.DirectoryId)
                            || filteredExisting.Contains(externalId))
                        {
                            continue;
                        }

                        // A document is added only once the skip is used up and the page still has room.
                        if (skipCount <= matchedExternalCount && filteredDocs.Count < size)
                        {
                            filteredDocs.Add(externalDoc);
                        }

                        matchedExternalCount++;
                    }
                }

                // Stops when the page is full or when the search service returns fewer than 200
                // source rows, which marks its last page.
                if (filteredDocs.Count == size || externalResult.SourceCount < 200)
                {
                    break;
                }

                externalSearchOffset += 200;
            }

            totalCount += matchedExternalCount;
        }

        var docs = _directoryService.MapDocumentDataModels(new MapDocumentRequest
        {
            User = request.User,
            DocumentInfos = filteredDocs,
            Type = MapDocumentRequestType.Search
        });

        ApplyExternalLinksSettings(docs, request.User);
        return new PagingResult<DocumentDataModel>
        {
            Items = docs,
            Offset = offset,
            TotalCount = totalCount
        };
    }
}
