/*
 * Implements folder search for the directory service: SearchDirectory validates and clamps the
 * request, turns the requested scope into parent ids or computed sets of directory ids, builds one
 * repository filter and maps the rows it returns. ResolveSearchScope and its helpers fill a
 * DocumentSearchScope. Favorite, shared and board scopes become flags there, and
 * ResolveComputedScopeDirectoryIds later expands those flags into ids. Along the way, shared-to-me
 * ids are collected in a list the caller owns, so access rights are loaded only for rows actually
 * found. After mapping, hidden flags, guest access, parents and external-link settings are filled
 * in, and GetExternalLinksSettings reuses that last step for any set of directory ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using DocumentDirectory = Storage.Server.Dal.Files.Entities.DocumentDirectory;
using DocumentDirectoryRequest = Storage.Server.Services.Documents.Entities.DocumentDirectoryRequest;

namespace Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Сервис каталогов документов
    /// </summary>
    public sealed partial class DirectoryService : IDirectoryService, IDisposable
    {
        /// <summary>
        /// Выполняет расширенный поиск каталогов в дереве файлов.
        /// </summary>
        public List<DocumentDirectoryDataModel> SearchDirectory(DocumentDirectoryRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            ArgumentNullException.ThrowIfNull(request.User, nameof(request.User));

            // Negative offsets become 0. Size defaults to 20 and is clamped to 0..1000, so Size =
            // 5000 gives 1000 and Size = -3 gives 0.
            int offset = Math.Max(0, request.Offset ?? 0);
            int size = Math.Min(1000, Math.Max(0, request.Size ?? 20));
            var user = request.User;
            // A fresh per-call cache handed to GetAvailableDirectoryIds as the availability map,
            // so repeated checks within one search share results.
            var dirCache = new Dictionary<long, bool>();
            // Collects directory ids whose rights must be loaded after the search; it is filled
            // either by ResolveComputedScopeDirectoryIds (shared-to-me ids) or in the unbounded
            // branch below.
            var ids = new List<long>();
            // Stays empty unless rights are loaded, so the TryGetValue in the mapping loop simply
            // fails and the mapped access type is kept.
            Dictionary<long, AccessRight> rights = new Dictionary<long, AccessRight>(0);

            DocumentNameMask nameMask = DocumentNameMask.Parse(request.Name);
            List<long> ownerIds = request.Owner.GetIncludedOwnerIds(user.Id, request.OwnerIds);
            // Any of these conditions makes an empty result certain: folders excluded by the
            // file-type filter, a non-blank Contents query, an invalid name mask, or the
            // SpecificUser filter with no owner ids. The && binds tighter than ||, so the last
            // test only applies to SpecificUser.
            if (!SearchFileTypeMap.AllowsFolders(request.FileTypes) ||
                !string.IsNullOrWhiteSpace(request.Contents) ||
                nameMask.Status == DocumentNameMaskStatus.Invalid ||
                request.Owner == SearchOwnerFilter.SpecificUser && !ownerIds.FastAny())
            {
                return new List<DocumentDirectoryDataModel>(0);
            }

            DocumentSearchScope scope = ResolveSearchScope(
                user,
                request.Id,
                request.SearchScope,
                request.CustomScopesDirectory,
                dirCache);
            // An empty scope means nothing can match, so the repository is not queried.
            if (scope.IsEmpty)
            {
                return new List<DocumentDirectoryDataModel>(0);
            }

            List<long> computedScopeDirectoryIds = null;
            // Computed scope types take precedence. Only when there are none and the scope is
            // unbounded are shared-to-me ids gathered, and then solely for the rights lookup, not
            // as a filter.
            if (scope.ComputedScopeTypes != DirectoryType.None)
            {
                computedScopeDirectoryIds = ResolveComputedScopeDirectoryIds(
                    scope.ComputedScopeTypes,
                    request.SearchScope,
                    user,
                    ids);
            }
            else if (scope.IsUnbounded)
            {
                ids.AddRange(_documentDirectoryRepository.GetSharedToMe(user));
            }

            // An unbounded scope passes null parent ids to the filter instead of an empty list.
            List<long> searchScopeIds = scope.IsUnbounded ? null : scope.DirectoryIds;
            // A bounded scope that produced neither parent ids nor computed ids cannot match
            // anything. For example, CurrentOnly on a directory the user cannot see leaves
            // DirectoryIds empty and ComputedScopeTypes None.
            if (!scope.IsUnbounded &&
                !searchScopeIds.FastAny() &&
                !computedScopeDirectoryIds.FastAny())
            {
                return new List<DocumentDirectoryDataModel>(0);
            }

            var createdRange = new SearchDateRange(request.CreationDate, request.CreationDateFrom, request.CreationDateTo);
            var modifiedRange = new SearchDateRange(request.ModificationDate, request.ModificationDateFrom, request.ModificationDateTo);

            var filter = new GetDocumentDirectory
            {
                User = user,
                UseSearchFilters = true,
                AdminScope = GetAdminSearchScope(user),
                ScopeParentIds = searchScopeIds,
                ScopeDirectoryIds = computedScopeDirectoryIds,
                IncludeHidden = request.Type.GetValueOrDefault() == DirectoryType.SharedAccess ? request.IncludeHidden : true,
                ExcludedDirectoryTypes = request.ExcludedDirectoryTypes,
                ExcludedDirectoryRootIds = GetSearchExcludedRootIds(user, request.ExcludedDirectoryRootIds),
                ReadableRootIds = GetReadableSearchRootIds(user),
                NamePattern = nameMask.Pattern,
                Like = request.Like,
                CreatedFrom = createdRange.From,
                CreatedTo = createdRange.To,
                SortByCreationDate = createdRange.From.HasValue &&
                                     string.IsNullOrEmpty(request.SortField) &&
                                     !request.SortOrder.HasValue,
                ModifiedFrom = modifiedRange.From,
                ModifiedTo = modifiedRange.To,
                Type = request.Type,
                OwnerIds = ownerIds,
                ExcludedOwnerIds = request.Owner.GetExcludedOwnerIds(user.Id),
                AccessGivenToUserIds = request.AccessGivenToUserIds,
                AccessGrantedByUserIds = request.AccessGrantedByUserIds,
                Offset = offset,
                Size = size,
                CategoryIds = request.CategoryIds
            };

            // If any user ids hold this permission, the root directory fetched by type for the
            // requesting user is added to the excluded roots.
            if (GetUserIdsWithPermission(request.User, "disk.my_documents.disable").FastAny())
            {
                DocumentDirectoryDataModel sbisDirectory = GetDirectory(DirectoryType.SBISDocumentBook, request.User);
                if (sbisDirectory != null)
                {
                    // Existing exclusions are kept; a null list becomes an empty array before the
                    // id is appended.
                    filter.ExcludedDirectoryRootIds = (filter.ExcludedDirectoryRootIds ?? Array.Empty<long>())
                        .Append(sbisDirectory.Id)
                        .ToArray();
                }
            }

            List<DocumentDirectory> dataModels = _documentDirectoryRepository.Search(filter);
            var directoryIds = dataModels.Select(x => x.Id).ToHashSet();
            // Rights are requested only for collected ids that also appear in the results,
            // deduplicated, so no lookup happens when either side is empty.
            if (ids.FastAny() && dataModels.FastAny())
            {
                var extIds = ids.Where(directoryIds.Contains).Distinct().ToList();
                if (extIds.FastAny())
                {
                    // Blocks on the asynchronous rights call because this method is synchronous.
                    rights = _accessRightsService.GetRightsAsync(extIds, user, EntityTypes.Directory).Result;
                }
            }

            var result = new Dictionary<long, DocumentDirectoryDataModel>(dataModels.Count);
            List<long> hiddenDirectoryIds = _userHiddenEntitiesService.GetByIds(directoryIds?.ToList(), EntityTypes.Directory, user);
            foreach (DocumentDirectory dataModel in dataModels)
            {
                var mappedDict = dataModel.Map(user);

                // Only a Guest right overrides the access type produced by Map; any other loaded
                // right leaves the mapped value as is.
                if (rights.TryGetValue(mappedDict.Id, out AccessRight access) && access.Type == AccessType.Guest)
                {
                    mappedDict.AccessType = access.Type;
                }
                mappedDict.IsHiddenByUser = hiddenDirectoryIds.Contains(mappedDict.Id);
                // Keyed by Id, so if two rows share an Id, the later one replaces the earlier one.
                result[dataModel.Id] = mappedDict;
            }
            if (result.FastAny())
            {
                // The roots are expected to contain a SharedAccess entry; the dictionary indexer
                // throws KeyNotFoundException otherwise. Both parent fills run only when there are
                // results.
                Dictionary<DirectoryType, DocumentDirectory> cachedRoots = GetRootDirectories(user);
                DocumentDirectory sharedWithMe = cachedRoots[DirectoryType.SharedAccess];
                FillVirtualParent(result, sharedWithMe, user);
                FillParents(result, cachedRoots, user);
            }

            var resultArray = result.Values.ToList();
            // Sets IsEnabledExternalLinks on each returned model in place before the list is
            // handed back.
            CheckExternalLinksSettings(resultArray, user);
            return resultArray;
        }

        /// <summary>
        /// Turns a scope kind into directory ids or computed-type flags. The three directory-based
        /// kinds need directoryId, and without it the search becomes unbounded. Unrecognised kinds
        /// are also unbounded.
        /// </summary>
        public DocumentSearchScope ResolveSearchScope(
            Contracts.Models.User user,
            long? directoryId,
            DocumentDirectorySearchScope searchScope,
            ICollection<DirectoryType> customScopes,
            IDictionary<long, bool> myDocumentsOwnerAvailability)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var scope = new DocumentSearchScope { DirectoryIds = new List<long>() };
            switch (searchScope)
            {
                case DocumentDirectorySearchScope.CurrentAndChildren:
                case DocumentDirectorySearchScope.ChildrenOnly:
                case DocumentDirectorySearchScope.CurrentOnly:
                    if (!directoryId.HasValue)
                    {
                        return new DocumentSearchScope { IsUnbounded = true };
                    }

                    // A directory the user may not access yields the still-empty scope, which
                    // SearchDirectory then answers with an empty list.
                    if (!GetAvailableDirectoryIds(new[] { directoryId.Value }, myDocumentsOwnerAvailability).Contains(directoryId.Value))
                    {
                        return scope;
                    }

                    FillDirectoryScope(directoryId.Value, searchScope, scope);
                    break;

                case DocumentDirectorySearchScope.Custom:
                    FillCustomScope(user, customScopes, scope);
                    break;

                default:
                    return new DocumentSearchScope { IsUnbounded = true };
            }

            // Children of several roots can overlap, so duplicates are removed before the scope is
            // returned.
            scope.DirectoryIds = scope.DirectoryIds.Distinct().ToList();
            return scope;
        }

        /// <summary>
        /// Returns the internal-documents root id only when that root exists and the user can read
        /// it; otherwise returns an empty array.
        /// </summary>
        private long[] GetReadableSearchRootIds(Contracts.Models.User user)
        {
            Dictionary<DirectoryType, DocumentDirectory> roots = GetRootDirectories(user);
            if (!roots.TryGetValue(DirectoryType.InternalDocuments, out DocumentDirectory internalDocuments) ||
                !HasRightsToDirectory(internalDocuments, user, AccessType.Read))
            {
                return Array.Empty<long>();
            }

            return new long[] { internalDocuments.Id };
        }

        /// <summary>
        /// A directory whose own type carries a computed flag (favorites, shared, board)
        /// contributes only that flag, not its id. A missing directory counts as None and is
        /// handled like an ordinary one.
        /// </summary>
        private void FillDirectoryScope(
            long directoryId,
            DocumentDirectorySearchScope searchScope,
            DocumentSearchScope scope)
        {
            DirectoryType directoryType = GetDirectory(directoryId)?.Type ?? DirectoryType.None;
            DirectoryType computedTypes = GetComputedScopeTypes(directoryType);
            if (computedTypes != DirectoryType.None)
            {
                scope.ComputedScopeTypes |= computedTypes;
                return;
            }

            // CurrentAndChildren adds the directory and its children, ChildrenOnly adds just the
            // children, and CurrentOnly adds just the directory.
            if (searchScope != DocumentDirectorySearchScope.ChildrenOnly)
            {
                scope.DirectoryIds.Add(directoryId);
            }

            if (searchScope != DocumentDirectorySearchScope.CurrentOnly)
            {
                scope.DirectoryIds.AddRange(_directoryHierarchyRepository.GetChildren(directoryId));
            }
        }

        private void FillCustomScope(
            Contracts.Models.User user,
            ICollection<DirectoryType> customScopes,
            DocumentSearchScope scope)
        {
            // With no custom scopes, the scope stays empty, so the caller returns no results.
            if (customScopes == null || !customScopes.FastAny())
            {
                return;
            }

            Dictionary<DirectoryType, DocumentDirectory> roots = GetRootDirectories(user);
            foreach (DirectoryType scopeType in ExpandCommonScope(customScopes))
            {
                DirectoryType computedTypes = GetComputedScopeTypes(scopeType);
                if (computedTypes != DirectoryType.None)
                {
                    scope.ComputedScopeTypes |= computedTypes;
                    continue;
                }

                // Root types the user has no root for are skipped; each found root contributes
                // itself and all its children.
                if (roots.TryGetValue(scopeType, out DocumentDirectory directory))
                {
                    scope.DirectoryIds.Add(directory.Id);
                    scope.DirectoryIds.AddRange(_directoryHierarchyRepository.GetChildren(directory.Id));
                }
            }
        }

        /// <summary>
        /// Yields each requested scope in order. MyDocuments is additionally followed by
        /// InternalDocuments, so selecting it also searches the internal-documents root.
        /// </summary>
        private static IEnumerable<DirectoryType> ExpandCommonScope(ICollection<DirectoryType> customScopes)
        {
            foreach (DirectoryType scopeType in customScopes)
            {
                yield return scopeType;

                if (scopeType == DirectoryType.MyDocuments)
                {
                    yield return DirectoryType.InternalDocuments;
                }
            }
        }

        /// <summary>
        /// Keeps only the five computed flags present in type. For example, Favorites | Recent
        /// gives Favorites | Recent, while a type with none of them gives None and is treated as a
        /// real root.
        /// </summary>
        private static DirectoryType GetComputedScopeTypes(DirectoryType type)
        {
            DirectoryType computedTypes = DirectoryType.None;
            if (type.HasFlag(DirectoryType.Favorites))
            {
                computedTypes |= DirectoryType.Favorites;
            }

            if (type.HasFlag(DirectoryType.Recent))
            {
                computedTypes |= DirectoryType.Recent;
            }

            if (type.HasFlag(DirectoryType.Shareds))
            {
                computedTypes |= DirectoryType.Shareds;
            }

            if (type.HasFlag(DirectoryType.SharedAccess))
            {
                computedTypes |= DirectoryType.SharedAccess;
            }

            if (type.HasFlag(DirectoryType.DocumentsBoard))
            {
                computedTypes |= DirectoryType.DocumentsBoard;
            }

            return computedTypes;
        }

        /// <summary>
        /// Builds directory ids from favorites, shared-to-me and shared-by-me sets, then expands
        /// them by searchScope the same way FillDirectoryScope does. Shared-to-me ids are also
        /// appended to loadRightIds, which mutates the caller's list.
        /// </summary>
        private List<long> ResolveComputedScopeDirectoryIds(
            DirectoryType computedTypes,
            DocumentDirectorySearchScope searchScope,
            Contracts.Models.User user,
            List<long> loadRightIds)
        {
            var result = new List<long>();
            // SharedDocuments and DocumentsBoard both add the ids of folders shared by the user.
            if (computedTypes.HasFlag(DirectoryType.Favorites))
            {
                result.AddRange(_userFavoriteRepository
                    .Get(user.Id, EntityTypes.Directory)
                    .Select(x => x.EntityId));
            }

            if (computedTypes.HasFlag(DirectoryType.SharedAccess))
            {
                List<long> sharedToMeIds = _documentDirectoryRepository.GetSharedToMe(user);
                loadRightIds.AddRange(sharedToMeIds);
                result.AddRange(sharedToMeIds);
            }

            if (computedTypes.HasFlag(DirectoryType.DocumentsBoard) ||
                computedTypes.HasFlag(DirectoryType.Shareds))
            {
                result.AddRange(_documentDirectoryRepository.GetSharedByMe(user));
            }

            // The same folder can appear in several sets, e.g. a shared folder marked as favorite,
            // so the ids are deduplicated before expansion.
            result = result.Distinct().ToList();
            if (!result.FastAny())
            {
                return result;
            }

            var expandedIds = new List<long>();
            if (searchScope != DocumentDirectorySearchScope.ChildrenOnly)
            {
                expandedIds.AddRange(result);
            }

            if (searchScope != DocumentDirectorySearchScope.CurrentOnly)
            {
                // Children are fetched for all collected ids in one call; Custom and unbounded
                // kinds fall through both checks and keep the roots plus their children.
                expandedIds.AddRange(_directoryHierarchyRepository.GetChildren(result));
            }

            return expandedIds.Distinct().ToList();
        }

        /// <summary>
        /// Получить информацию о включении настроек публичных ссылок
        /// </summary>
        /// <param name="directoryIds">Идентификаторы директорий</param>
        /// <param name="currentUser">Данные текущего пользователя</param>
        /// <returns>Dict - идентификатор директории : Включена ли возможность создания публичных ссылок</returns>
        public Dictionary<long, bool> GetExternalLinksSettings(List<long> directoryIds, Contracts.Models.User currentUser)
        {
            if (!directoryIds.FastAny())
            {
                return new Dictionary<long, bool>(0);
            }

            // Ids are deduplicated before loading; ids with no stored directory are absent from
            // the returned dictionary.
            List<DocumentDirectoryDataModel> directories = _documentDirectoryRepository.GetByIds(directoryIds.Distinct().ToList())
                .Select(x => x.Map(currentUser))
                .ToList();
            return GetExternalLinksSettings(directories, currentUser);
        }

        private Dictionary<long, bool> GetExternalLinksSettings(List<DocumentDirectoryDataModel> directories, Contracts.Models.User currentUser)
        {
            if (!directories.FastAny())
            {
                return new Dictionary<long, bool>(0);
            }

            CheckExternalLinksSettings(directories, currentUser);
            // ToDictionary throws on duplicate Ids, so callers pass distinct directories, as the
            // public overload does by deduplicating ids first.
            return directories.ToDictionary(x => x.Id, x => x.IsEnabledExternalLinks);
        }
    }
}
