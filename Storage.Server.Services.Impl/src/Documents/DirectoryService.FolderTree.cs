/*
 * Builds directory trees for a caller in two shapes. GetDirectoryTree fills a dictionary of
 * directory models keyed by id and then decorates it. It adds the current folder's first page of
 * documents, per-folder counters (cached in _cacheCounters), nested Children and external-link
 * access types, and trims the result to the roots or to the requested folder. GetFolderTreeNodes
 * serves a section's folder tree. It resolves and validates a parent, takes its visible children
 * and an optional expand path to a target folder, then recurses through BuildFolderTreeNodes. Each
 * recursion level makes one batched child lookup for the nodes it expands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DevGroup.ExternalQueryBuilder;
using Npgsql;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DirectoryService : IDirectoryService, IDisposable
    {
        /// <summary>
        /// With no request.Id this returns the directories in the filled tree that have no parent.
        /// Otherwise it returns a list holding only the requested directory, with its sorted direct
        /// children and, unless it is a link or access is denied, the first page of its documents.
        /// It throws AccessDenied when the requested directory is not in the filled tree, or when
        /// there is neither a user nor a valid external link.
        /// </summary>
        public List<DocumentDirectoryDataModel> GetDirectoryTree(DocumentDirectoryRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var tree = new Dictionary<long, DocumentDirectoryDataModel>();
            Task<PagingResult<DocumentDataModel>> taskGetDocuments = null;
            var user = request.User;
            var currentDirectoryId = request.Id;
            var accessType = AccessType.None;
            DocumentDirectory currentDir = null;

            // The current directory is looked up among the user's roots first and falls back to
            // GetLocalDir. Roots and Current are stored on the request, which is then passed to
            // CheckDirectoryRights and FillDirectory.
            if (currentDirectoryId != null)
            {
                // GetDocuments await in bg
                var roots = GetRootDirectories(user, false);
                request.Roots = roots;
                currentDir = roots.Values.FirstOrDefault(x => x.Id == currentDirectoryId.Value);

                if (currentDir == null)
                {
                    currentDir = GetLocalDir(currentDirectoryId.Value);
                }

                // accessType starts as None. The value returned here decides whether documents are
                // fetched, whether an anonymous link is accepted, and whether the payload is
                // blanked near the end.
                accessType = CheckDirectoryRights(request, currentDir, accessType);
                request.Current = currentDir;

                // Link directories and denied access skip the document search, so taskGetDocuments
                // stays null and the directory's Documents are left as FillDirectory set them.
                if (currentDir.Type != DirectoryType.Link && accessType != AccessType.Deny)
                {
                    var docSearchRequest = new DocumentDirectoryRequest
                    {
                        Id = currentDirectoryId,
                        User = user,
                        AccessByLink = request.AccessByLink,
                        Offset = request.Offset,
                        Size = request.Size,
                        SortField = request.SortField,
                        SortOrder = request.SortOrder,
                        Extension = request.Extension,
                        MimeType = request.MimeType,
                        Like = request.Like,
                        Current = currentDir,
                        ApiContext = request.ApiContext,
                        IncludeHidden = request.IncludeHidden,
                        DoNotCalcCount = true
                    };
                    // The search is started before FillDirectory so both run at once. Its result
                    // is only read after the tree exists, by blocking on the task.
                    taskGetDocuments = GetDocumentsAsync(docSearchRequest);
                }
            }

            FillDirectory(request, tree);

            if (currentDirectoryId != null)
            {
                // If the requested directory did not end up in the tree, the caller is refused.
                // Any started document search is then left unread.
                if (tree.TryGetValue(currentDirectoryId.Value, out var documentDirectoryDataModel))
                {
                    if (taskGetDocuments != null)
                    {
                        var directoryTree = taskGetDocuments.GetAwaiter().GetResult();
                        documentDirectoryDataModel.Documents = directoryTree.Items;
                    }
                }
                else
                {
                    throw new ApiException(ApiStatusCode.AccessDenied, $"User does not have access rights to directory: {currentDirectoryId}. Does not contains");
                }
            }

            // Counters are computed only when a directory was requested and it is not a Link or
            // ExtensionLink. A null currentDir fails the property pattern, so requests without Id
            // get none.
            if (tree.FastAny() && currentDir is { Type: not DirectoryType.Link and not DirectoryType.ExtensionLink })
            {
                var dirIds = tree.Keys.ToArray();
                // The key is built from the user id, the directory type and the tree's ids in key
                // order, e.g. ids 4, 9, 12 end in "4_9_12"; the same user, type and folders give
                // the same key.
                var cacheKey = $"{user?.Id}_{currentDir.Type}_" + string.Join("_", dirIds);
                var filterRequest = new GetDocument
                {
                    DirectoryIds = dirIds,
                    DirectoryType = currentDir.Type,
                    User = user,
                };
                // A null from the cache means a miss. The repository result is then stored under
                // the same key with a lifetime argument of 30. Counters whose Id is not in the
                // tree are ignored.
                var counters = _cacheCounters[cacheKey];
                if (counters == null)
                {
                    counters = _documentRepository.GetCountGroup(filterRequest);
                    _cacheCounters.SetValue(cacheKey, counters, 30);
                }
                foreach (var counter in counters)
                {
                    if (tree.TryGetValue(counter.Id, out var treeValue))
                    {
                        treeValue.Counters = counter;
                    }
                }
            }

            // Models are grouped by ParentId and each group becomes its parent's Children. Root
            // models (null ParentId) and groups whose parent is not in the tree stay unattached.
            // Without a SortField the group keeps the tree's enumeration order.
            foreach (var group in tree.Values.GroupBy(x => x.ParentId).ToList())
            {
                if (group.Key == null)
                {
                    continue;
                }

                if (!tree.ContainsKey(group.Key.Value))
                {
                    continue;
                }

                if (!tree.TryGetValue(group.Key.Value, out var parent))
                {
                    continue;
                }

                parent.Children = group;

                var sortParam = request.SortField;
                if (!string.IsNullOrEmpty(sortParam))
                {
                    parent.Children = SortingFolders(group, sortParam, request.SortOrder);
                }
            }

            var externalLinkInfo = request.AccessByLink;
            // Anonymous access is only possible through an external link, and then only with a
            // requested directory that the link grants rights to, checked with the accessType
            // computed above.
            if (user == null && externalLinkInfo == null)
            {
                throw new ApiException(ApiStatusCode.AccessDenied, "User does not have access right to directory");
            }

            if (user == null && externalLinkInfo != null)
            {
                if (currentDirectoryId is not { } expectedRootDirectoryId)
                {
                    throw new ApiException(ApiStatusCode.AccessDenied, "User does not have access right to directory");
                }

                if (!HasRightToDirectory(externalLinkInfo, expectedRootDirectoryId, accessType))
                {
                    throw new ApiException(ApiStatusCode.AccessDenied, $"User does not have access right to directory {expectedRootDirectoryId}");
                }
            }

            if (externalLinkInfo != null && currentDirectoryId != null)
            {
                // The link's access type is applied to the current directory, its direct children
                // and its documents. The tree indexer cannot throw here, because a missing current
                // directory was already rejected after FillDirectory.
                if (externalLinkInfo.EntityId == currentDirectoryId || IsDescendantOrSelf(externalLinkInfo.EntityId, currentDirectoryId.Value))
                {
                    var rootLink = tree[currentDirectoryId.Value];
                    if (rootLink != null)
                    {
                        SetCurrentAccessType(externalLinkInfo, rootLink, null);
                        if (rootLink.Children.FastAny())
                        {
                            foreach (var childLink in rootLink.Children)
                            {
                                SetCurrentAccessType(externalLinkInfo, childLink, null);
                            }
                        }
                        if (rootLink.Documents.FastAny())
                        {
                            foreach (var dirDoc in rootLink.Documents)
                            {
                                SetCurrentAccessType(externalLinkInfo, null, dirDoc);
                            }
                        }
                    }
                }
            }

            // Without a requested directory the whole forest is reduced to its top-level entries.
            // Their Children were attached by the grouping loop.
            if (currentDirectoryId == null)
            {
                var rootDirectories = tree.Values.Where(x => x.ParentId == null).ToList();
                CheckExternalLinksSettings(rootDirectories, user);

                return rootDirectories;
            }

            var resultDictionary = currentDirectoryId.Value;
            var payload = new List<DocumentDirectoryDataModel>(10);

            #region фильтруем загружаемые каталоги

            // Only the requested directory goes into the payload. Its direct children stay in its
            // Children but lose their own, so one level is returned.
            foreach (var directoryDataModel in tree.Values)
            {
                if (directoryDataModel.Id == resultDictionary)
                {
                    payload.Add(directoryDataModel);
                }
                else if (directoryDataModel.ParentId == resultDictionary)
                {
                    directoryDataModel.Children = new List<DocumentDirectoryDataModel>(0);
                }
            }

            #endregion

            // A denied directory is still returned, but with Deny set and its documents, children
            // and counters removed.
            if (accessType == AccessType.Deny)
            {
                payload.ForEach(x =>
                {
                    x.AccessType = AccessType.Deny;
                    x.Documents = Array.Empty<DocumentDataModel>();
                    x.Children = Array.Empty<DocumentDirectoryDataModel>();
                    x.Counters = null;
                });
            }

            if (request.Current != null)
            {
                // Trash, TracebackArchive and ExtensionLink directories never offer external
                // links. Any other type goes through CheckExternalLinksSettings.
                var isTrash = request.Current.Type == DirectoryType.Trash || request.Current.Type == DirectoryType.TracebackArchive || request.Current.Type == DirectoryType.ExtensionLink;
                if (isTrash)
                {
                    foreach (var directoryDataModel in payload)
                    {
                        directoryDataModel.IsEnabledExternalLinks = false;
                    }
                }
                else
                {
                    CheckExternalLinksSettings(payload, user);
                }
            }
            else
            {
                CheckExternalLinksSettings(payload, user);
            }

            return payload;
        }

        /// <summary>
        /// The User must be set. A root that resolves to null yields an empty list. The result
        /// lists the visible children of the requested parent, or of the section's top level,
        /// expanded to the normalized depth and along the path to ExpandToId.
        /// </summary>
        public List<DocumentFolderTreeNodeDataModel> GetFolderTreeNodes(DocumentFolderTreeRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.User);

            // Id takes precedence over ParentId when both are given.
            var requestedParentId = GetRequestedFolderTreeParentId(request);
            var depth = NormalizeFolderTreeDepth(request.Depth);
            var root = GetTreeRootDirectory(request.SectionType, request.User);
            if (root == null)
            {
                return new List<DocumentFolderTreeNodeDataModel>(0);
            }

            // Asking for the Shared section's own root is treated like asking for no parent, so the
            // virtual top-level folders are listed.
            var isRootRequest = request.SectionType == DirectoryType.Shared && requestedParentId.HasValue && root.Id == requestedParentId.Value;
            DocumentDirectory requestedParent = null;
            HashSet<long> virtualRootIds = null;
            List<DocumentDirectory> children = new List<DocumentDirectory>();

            // For Shared, the virtual root ids are loaded before validation because
            // GetValidatedTreeParent uses them to decide section membership and read access.
            if (requestedParentId.HasValue && isRootRequest == false)
            {
                virtualRootIds = request.SectionType == DirectoryType.Shared ? GetVirtualRootIds(request.User) : null;
                requestedParent = GetValidatedTreeParent(requestedParentId.Value, root, request.SectionType, request.User, virtualRootIds);
                children = GetTreeChildren(requestedParent);
            }
            else
            {
                children = GetRootTreeChildren(root, request.SectionType, request.User);
            }

            // At the Shared top level the virtual root ids are computed from the children just
            // fetched.
            if (request.SectionType == DirectoryType.Shared && virtualRootIds == null)
            {
                virtualRootIds = GetVirtualRootIds(request.User, children);
            }

            var visibleChildren = FilterVisibleTreeDirectories(children, request.SectionType, request.User, requestedParent, virtualRootIds).ToList();
            // The expand path runs top-down from a folder at this level to ExpandToId. Its first
            // id must be one of the visible children, or the target lies outside the requested
            // scope.
            var expandPath = request.ExpandToId.HasValue
                ? GetTreeExpandPath(request.ExpandToId.Value, requestedParentId, root, request.SectionType, request.User, virtualRootIds)
                : new List<long>(0);

            if (expandPath.FastAny() && visibleChildren.All(x => x.Id != expandPath[0]))
            {
                throw new ApiException(ApiStatusCode.ValidationError, $"Directory {request.ExpandToId.Value} is outside of requested folder tree scope");
            }

            // overrideParentId is true only when no parent id was requested. MapTreeNode then
            // receives a null override for top-level nodes, while deeper levels always pass false.
            return BuildFolderTreeNodes(visibleChildren, depth, expandPath, request.SectionType, request.User, virtualRootIds, request.SortField, request.SortOrder, null, !requestedParentId.HasValue);
        }

        private static long? GetRequestedFolderTreeParentId(DocumentFolderTreeRequest request)
        {
            return request.Id ?? request.ParentId;
        }

        /// <summary>
        /// Clamps the requested depth to 1..5. For example, null, 0 and -2 give 1, 3 stays 3, and 9
        /// gives 5.
        /// </summary>
        private static int NormalizeFolderTreeDepth(int? depth)
        {
            if (!depth.HasValue || depth.Value <= 0)
            {
                return 1;
            }

            return Math.Min(depth.Value, 5);
        }

        /// <summary>
        /// Maps the directories of one level to sorted nodes and recursively fills their Children.
        /// Nodes are expanded while depth is above 1 or while they lie on the expand path. Each
        /// call makes one hasChildren query and at most one batched children query.
        /// </summary>
        private List<DocumentFolderTreeNodeDataModel> BuildFolderTreeNodes(List<DocumentDirectory> directories, int depth, IReadOnlyList<long> expandPath, DirectoryType sectionType, User user, HashSet<long> virtualRootIds, string sortField, int? sortOrder, long? parentIdOverride, bool overrideParentId)
        {
            if (directories.FastAny() == false)
            {
                return new List<DocumentFolderTreeNodeDataModel>(0);
            }

            var hasChildren = GetTreeHasChildren(directories, sectionType, user, virtualRootIds);
            // Sorting works on the mapped nodes, so the numeric id is parsed back from the node's
            // string Id to find the directory.
            var nodes = SortTreeNodes(directories.Select(x => MapTreeNode(x, hasChildren, parentIdOverride, overrideParentId)).ToList(), sortField, sortOrder).ToList();
            var directoriesById = directories.ToDictionary(x => x.Id);
            var visibleParents = new List<DocumentDirectory>();
            foreach (var node in nodes)
            {
                var nodeId = long.Parse(node.Id, CultureInfo.InvariantCulture);
                // A path of length 1 names the target itself, which does not need expanding. For
                // example, with path [7, 12] node 7 expands even at depth 1. The next level
                // receives [12], and 12 expands only if the remaining depth allows.
                var isOnExpandPath = expandPath.Count > 1 && nodeId == expandPath[0];
                if (depth <= 1 && isOnExpandPath == false)
                {
                    continue;
                }

                if (directoriesById.TryGetValue(nodeId, out var directory))
                {
                    visibleParents.Add(directory);
                }
            }

            // All expanded nodes of this level share one repository query for their children.
            var childrenByParent = GetVisibleTreeChildrenByParent(visibleParents, sectionType, user, virtualRootIds);

            foreach (var node in nodes)
            {
                var nodeId = long.Parse(node.Id, CultureInfo.InvariantCulture);
                var isOnExpandPath = expandPath.Count > 1 && nodeId == expandPath[0];
                if (depth <= 1 && isOnExpandPath == false)
                {
                    // An unexpanded node gets null Children when it has children that were not
                    // loaded, and an empty list when it is a leaf.
                    node.Children = node.HasChildren ? null : new List<DocumentFolderTreeNodeDataModel>(0);
                    continue;
                }

                childrenByParent.TryGetValue(nodeId, out var childDirectories);
                var childExpandPath = isOnExpandPath ? expandPath.Skip(1).ToList() : new List<long>(0);
                // depth may drop to 0 or below along the expand path. From then on only nodes on
                // the path are expanded, so recursion ends with the path.
                node.Children = BuildFolderTreeNodes(childDirectories ?? new List<DocumentDirectory>(0), depth - 1, childExpandPath, sectionType, user, virtualRootIds, sortField, sortOrder, null, false);
            }

            return nodes;
        }

        /// <summary>
        /// One GetDirectories call with OnlyChildren fetches the children of all parents. Rows are
        /// grouped by ParentId and filtered per parent. Every parent gets an entry, empty when it
        /// has no visible children.
        /// </summary>
        private Dictionary<long, List<DocumentDirectory>> GetVisibleTreeChildrenByParent(List<DocumentDirectory> parents, DirectoryType sectionType, User user, HashSet<long> virtualRootIds)
        {
            if (parents.FastAny() == false)
            {
                return new Dictionary<long, List<DocumentDirectory>>(0);
            }

            var parentIds = parents.Select(x => x.Id).Distinct().ToArray();
            var allChildren = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
            {
                Ids = parentIds,
                OnlyChildren = true,
                SharedToMe = user != null,
            });

            var childrenByParent = allChildren
                .Where(x => x.ParentId.HasValue)
                .GroupBy(x => x.ParentId.Value)
                .ToDictionary(x => x.Key, x => x.ToList());
            var result = new Dictionary<long, List<DocumentDirectory>>(parents.Count);
            foreach (var parent in parents)
            {
                childrenByParent.TryGetValue(parent.Id, out var rows);
                result[parent.Id] = FilterVisibleTreeDirectories(rows ?? new List<DocumentDirectory>(0), sectionType, user, parent, virtualRootIds).ToList();
            }

            return result;
        }

        /// <summary>
        /// Validates the target, then walks up through parents via GetLocalDir for at most 256
        /// steps, collecting ids, and reverses them into top-down order. For example, with
        /// requested parent 3 and target 10 under 8 under 3, it collects 10 and 8, meets 3, and
        /// returns [8, 10]. It throws when the walk reaches a null parent or the step limit without
        /// a stop.
        /// </summary>
        private List<long> GetTreeExpandPath(long expandToId, long? requestedParentId, DocumentDirectoryDataModel root, DirectoryType sectionType, User user, HashSet<long> virtualRootIds)
        {
            var target = GetValidatedTreeParent(expandToId, root, sectionType, user, virtualRootIds);

            // Expanding to the requested parent itself needs no path.
            if (requestedParentId.HasValue && requestedParentId.Value == expandToId)
            {
                return new List<long>(0);
            }

            var path = new List<long>();
            DocumentDirectory current = target;
            for (var step = 0; current != null && step < 256; step++)
            {
                if (requestedParentId.HasValue && current.Id == requestedParentId.Value)
                {
                    path.Reverse();
                    return path;
                }

                if (requestedParentId.HasValue == false)
                {
                    // In the Shared section a path ends at the virtual top-level folder it passes
                    // through, which is also included.
                    if (sectionType == DirectoryType.Shared && virtualRootIds.Contains(current.Id))
                    {
                        path.Add(current.Id);
                        path.Reverse();
                        return path;
                    }

                    // Outside Shared the walk stops at the folder directly under the section root,
                    // which is included as the path's first id.
                    if (sectionType != DirectoryType.Shared && current.ParentId == root.Id)
                    {
                        path.Add(current.Id);
                        path.Reverse();
                        return path;
                    }

                    // Reaching the root itself, as when the target is the root, ends the walk
                    // without adding the root.
                    if (sectionType != DirectoryType.Shared && current.Id == root.Id)
                    {
                        path.Reverse();
                        return path;
                    }
                }

                path.Add(current.Id);
                if (current.ParentId == null)
                {
                    break;
                }

                // A parent that GetLocalDir cannot find ends the loop, which then falls through to
                // the scope error.
                current = GetLocalDir(current.ParentId.Value);
            }

            throw new ApiException(ApiStatusCode.ValidationError, $"Directory {expandToId} is outside of requested folder tree scope");
        }

        private DocumentDirectoryDataModel GetTreeRootDirectory(DirectoryType sectionType, User user)
        {
            // Only the sections the tree filters serve (MyDocument, Local, Shared: DirectoryService.FolderTreeNodes.cs) have a
            // folder tree; any other type is rejected.
            return sectionType switch
            {
                DirectoryType.MyDocument or DirectoryType.Local or DirectoryType.Shared => GetDirectory(sectionType, user),
                _ => throw new ApiException(ApiStatusCode.ValidationError, $"Unsupported folder tree section {sectionType}")
            };
        }

        /// <summary>
        /// The Shared section's top level comes from its virtual roots. The other sections use the
        /// root's direct children as returned for the user.
        /// </summary>
        private List<DocumentDirectory> GetRootTreeChildren(DocumentDirectoryDataModel root, DirectoryType sectionType, User user)
        {
            if (sectionType == DirectoryType.Shared)
            {
                return GetVirtualRootTreeChildren(user);
            }

            return _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
            {
                Ids = new[] { root.Id },
                OnlyChildren = true,
                User = user
            });
        }

        /// <summary>
        /// Requires the directory to exist, to belong to the section, and to be readable by the
        /// user. Rights are checked with its own parent as ParentDirectory, or with null at the
        /// top. It serves both requested parents and expand targets.
        /// </summary>
        private DocumentDirectory GetValidatedTreeParent(long parentId, DocumentDirectoryDataModel root, DirectoryType sectionType, User user, HashSet<long> virtualRootIds)
        {
            var parent = GetLocalDir(parentId);
            if (parent == null)
            {
                throw new ApiException(ApiStatusCode.ValidationError, $"Directory not found {parentId}");
            }

            if (IsTreeParentInSection(parent, root, sectionType, user, virtualRootIds) == false)
            {
                throw new ApiException(ApiStatusCode.ValidationError, $"Directory {parentId} does not belong to section {sectionType}");
            }

            var parentDirectory = parent.ParentId != null ? GetLocalDir(parent.ParentId.Value) : null;
            var rightsRequest = new DocumentDirectoryRightsRequest
            {
                Directory = parent,
                ParentDirectory = parentDirectory,
                User = user
            };
            if (HasTreeNodeReadAccess(rightsRequest, sectionType, virtualRootIds, false) == false)
            {
                throw new ApiException(ApiStatusCode.AccessDenied, $"User {user.Id} does not have access rights to directory {parentId}");
            }

            return parent;
        }
    }
}
