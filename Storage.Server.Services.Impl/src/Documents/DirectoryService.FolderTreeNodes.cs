/*
 * Builds the folder tree for the MyDocument, Local and Shared sections. It fetches child
 * directories, decides which ones belong to a section and which ones the user may read, flags
 * nodes that have visible children, then maps and sorts them into tree node models. Read access is
 * checked in batches: GetDocumentDirectoryRightsRequest asks the rights service once for a list of
 * ids and returns a request that callers reuse, setting Directory and ParentDirectory before each
 * HasRightsToDirectory call. In Shared, the topmost directories shared to the user act as virtual
 * roots, and their id set anchors the branch checks. SortTreeNodes orders mapped nodes, while
 * SortingFolders orders directory data models grouped by parent.
 */
using System.Globalization;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DirectoryService : IDirectoryService, IDisposable
    {
        #region Tree 2

        /// <summary>
        /// Returns the direct children of parent. When a user is given, the query also carries that
        /// user and sets SharedToMe; without a user, neither is set.
        /// </summary>
        private List<DocumentDirectory> GetTreeChildren(DocumentDirectory parent, User? user = null)
        {
            return _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
            {
                Ids = [parent.Id],
                OnlyChildren = true,
                User = user,
                SharedToMe = user is not null
            });
        }

        /// <summary>
        /// Decides whether parent may be expanded in the given section. MyDocument needs the user
        /// to own parent and parent to lie under root. Local only needs root membership. Shared
        /// also accepts a parent owned by someone else that lies in a virtual branch. Any other
        /// section type gives false.
        /// </summary>
        private bool IsTreeParentInSection(
            DocumentDirectory parent,
            DocumentDirectoryDataModel root,
            DirectoryType sectionType,
            User user,
            HashSet<long> virtualRootIds)
        {
            switch (sectionType)
            {
                case DirectoryType.MyDocument:
                    return parent.OwnerId == user.Id && IsDirectoryInRoot(parent.Id, root.Id);
                case DirectoryType.Local:
                    return IsDirectoryInRoot(parent.Id, root.Id);
                case DirectoryType.Shared:
                    return IsDirectoryInRoot(parent.Id, root.Id)
                           || (parent.OwnerId != user.Id && IsDirectoryInVirtualBranch(parent.Id, virtualRootIds));
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when directoryId is rootId or one of its descendants. It tries plain equality
        /// first, then the stored ancestor list from the hierarchy repository. If neither matches,
        /// it walks ParentId links one directory at a time.
        /// </summary>
        private bool IsDirectoryInRoot(long directoryId, long rootId)
        {
            if (directoryId == rootId)
            {
                return true;
            }

            var parents = _directoryHierarchyRepository.GetParents(directoryId);

            if (parents.Contains(rootId))
            {
                return true;
            }

            var current = GetLocalDir(directoryId);

            var counter = 0;

            // The counter caps the walk at 256 parent lookups, so a cyclic or very deep chain ends
            // with false instead of looping. The walk also stops when a directory can't be loaded
            // or has no parent.
            while (current is not null && current.ParentId is not null && counter < 256)
            {
                if (current.ParentId.Value == rootId)
                {
                    return true;
                }

                current = GetLocalDir(current.ParentId.Value);
                counter++;
            }

            return false;
        }

        /// <summary>
        /// Uses the same three-stage ancestry check as IsDirectoryInRoot, but against a set of
        /// roots. An empty set returns false at once, so callers without virtual roots skip every
        /// repository lookup.
        /// </summary>
        private bool IsDirectoryInVirtualBranch(long directoryId, HashSet<long> virtualRootIds)
        {
            if (!virtualRootIds.FastAny())
            {
                return false;
            }
            
            if (virtualRootIds.Contains(directoryId))
            {
                return true;
            }

            // Any stored ancestor found in the set counts. For example, ancestors {3, 8} with
            // virtualRootIds {8, 20} gives true.
            if (_directoryHierarchyRepository.GetParents(directoryId).Any(virtualRootIds.Contains))
            {
                return true;
            }

            var current = GetLocalDir(directoryId);

            var counter = 0;

            while (current is not null && current.ParentId is not null && counter < 256)
            {
                if (virtualRootIds.Contains(current.ParentId.Value))
                {
                    return true;
                }

                current = GetLocalDir(current.ParentId.Value);
                counter++;
            }

            return false;
        }

        /// <summary>
        /// Picks the topmost directories shared to the user; these become the entries under the
        /// Shared section's virtual root.
        /// </summary>
        private List<DocumentDirectory> GetVirtualRootTreeChildren(User user)
        {
            var sharedDirectories = GetSharedToMe(user, true);
            if (!sharedDirectories.FastAny())
            {
                return new List<DocumentDirectory>(0);
            }

            // localRoot stays null when the user has no Local root. The comparison below then
            // never matches, so no directory is skipped for that reason.
            GetRootDirectories(user).TryGetValue(DirectoryType.Local, out var localRoot);

            var result = new List<DocumentDirectory>();
            const AccessType accessType = AccessType.Read;
            // Makes one batched rights query for every shared id; the loop below only swaps
            // Directory on the reused request.
            var rightsRequest = GetDocumentDirectoryRightsRequest(user, sharedDirectories.Keys.ToList(), accessType);

            foreach (var dir in sharedDirectories.Values)
            {
                if (dir.Type is DirectoryType.Root or DirectoryType.Virtual)
                {
                    continue;
                }

                // A shared directory whose parent is also shared is skipped, because that parent
                // already leads to it. With shared A (parent not shared) and B (parent A), only A
                // is returned. Directories sitting directly under the user's Local root are
                // skipped as well.
                if (dir.ParentId is not null)
                {
                    if (sharedDirectories.ContainsKey(dir.ParentId.Value))
                    {
                        continue;
                    }

                    if (dir.ParentId is not null && localRoot?.Id == dir.ParentId.Value)
                    {
                        continue;
                    }
                }

                // A topmost shared directory still needs read rights before it is returned.
                rightsRequest.Directory = dir;
                if (HasRightsToDirectory(rightsRequest))
                {
                    result.Add(dir);
                }
            }

            return result;
        }

        /// <summary>
        /// Callers that already hold the virtual roots pass them in, which avoids a second
        /// shared-directory query and rights check.
        /// </summary>
        private HashSet<long> GetVirtualRootIds(User user, List<DocumentDirectory>? virtualRoots = null)
        {
            virtualRoots ??= GetVirtualRootTreeChildren(user);

            return virtualRoots.Select(x => x.Id).ToHashSet();
        }

        /// <summary>
        /// This is a lazy iterator: the array copy and the batched rights query run only when
        /// enumeration starts, and each new enumeration repeats them. A non-null parentDirectory
        /// means the listed directories are children of a node that is already visible, which
        /// relaxes the Shared branch test.
        /// </summary>
        private IEnumerable<DocumentDirectory> FilterVisibleTreeDirectories(
            IEnumerable<DocumentDirectory> directories,
            DirectoryType sectionType,
            User user,
            DocumentDirectory? parentDirectory,
            HashSet<long> virtualRootIds)
        {
            // Materialises the input once so the rights query and the loop see the same items; an
            // array input is reused as is.
            var list = directories as DocumentDirectory[] ?? directories.ToArray();
            var rightsRequest = GetDocumentDirectoryRightsRequest(
                user,
                list.Select(x => x.Id).ToList(),
                AccessType.Read);

            foreach (var dir in list)
            {
                // Null entries and Root or Virtual directories are never emitted as tree nodes.
                if (dir is null || dir.Type is DirectoryType.Root or DirectoryType.Virtual)
                {
                    continue;
                }

                // Directories the user owns never appear in the Shared section.
                if (sectionType == DirectoryType.Shared && dir.OwnerId == user.Id)
                {
                    continue;
                }

                // ParentDirectory is set only when dir really is a child of parentDirectory;
                // otherwise the request carries no parent for this item.
                rightsRequest.ParentDirectory = parentDirectory != null && dir.ParentId == parentDirectory.Id
                    ? parentDirectory
                    : null;
                rightsRequest.Directory = dir;

                if (IsTreeNodeAllowedInSection(dir, sectionType, user, virtualRootIds, parentDirectory != null)
                    && HasTreeNodeReadAccess(rightsRequest, sectionType, virtualRootIds, parentDirectory != null))
                {
                    yield return dir;
                }
            }
        }

        /// <summary>
        /// MyDocument admits only the user's own directories and Local admits all of them. Shared
        /// admits only directories owned by others. Without a visible parent, such a directory must
        /// also lie inside a virtual branch.
        /// </summary>
        private bool IsTreeNodeAllowedInSection(
            DocumentDirectory directory,
            DirectoryType sectionType,
            User user,
            HashSet<long> virtualRootIds,
            bool parentIsVisibleTreeNode = false)
        {
            switch (sectionType)
            {
                case DirectoryType.MyDocument:
                    return directory.OwnerId == user.Id;
                case DirectoryType.Local:
                    return true;
                case DirectoryType.Shared:
                    if (parentIsVisibleTreeNode)
                    {
                        return directory.OwnerId != user.Id;
                    }

                    return directory.OwnerId != user.Id
                           && IsDirectoryInVirtualBranch(directory.Id, virtualRootIds);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Explicit rights are checked first. Failing that, only in Shared, a directory owned by
        /// someone else counts as readable when its parent is a visible node or when it sits under
        /// a virtual root.
        /// </summary>
        private bool HasTreeNodeReadAccess(
            DocumentDirectoryRightsRequest request,
            DirectoryType sectionType,
            HashSet<long> virtualRootIds,
            bool parentIsVisibleTreeNode = false)
        {
            if (HasRightsToDirectory(request))
            {
                return true;
            }

            var directory = request.Directory;
            var user = request.User;

            if (sectionType == DirectoryType.Shared
                && directory.OwnerId != user.Id
                && (parentIsVisibleTreeNode || IsDirectoryInVirtualBranch(directory.Id, virtualRootIds)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps each distinct id in directories to whether it has at least one child that passes
        /// the same section and read checks FilterVisibleTreeDirectories applies under a visible
        /// parent. One repository query fetches the children of all parents at once. Ids must be
        /// unique within directories, because ToDictionary throws on duplicates.
        /// </summary>
        private Dictionary<long, bool> GetTreeHasChildren(
            List<DocumentDirectory> directories,
            DirectoryType sectionType,
            User user,
            HashSet<long> virtualRootIds)
        {
            if (!directories.FastAny())
            {
                return new Dictionary<long, bool>(0);
            }

            var parentIds = directories.Select(x => x.Id).Distinct().ToArray();
            var children = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
            {
                Ids = parentIds,
                OnlyChildren = true,
                SharedToMe = user is not null
            });

            var directoryById = directories.ToDictionary(x => x.Id);
            // Every parent starts as false, so a parent whose children are all filtered out still
            // gets an entry.
            var result = parentIds.ToDictionary(x => x, _ => false);

            const AccessType accessType = AccessType.Read;
            var rightsRequest = GetDocumentDirectoryRightsRequest(
                user,
                children.Select(x => x.Id).ToList(),
                accessType);

            foreach (var child in children)
            {
                if (child.Type is DirectoryType.Root or DirectoryType.Virtual)
                {
                    continue;
                }

                // A child whose parent is not among the input directories is ignored rather than
                // flagged.
                if (!child.ParentId.HasValue || !directoryById.TryGetValue(child.ParentId.Value, out var parent))
                {
                    continue;
                }

                rightsRequest.Directory = child;
                rightsRequest.ParentDirectory = parent;

                // One qualifying child is enough; any later qualifying child just sets the same
                // flag again.
                if (IsTreeNodeAllowedInSection(child, sectionType, user, virtualRootIds, parentIsVisibleTreeNode: true)
                    && HasTreeNodeReadAccess(rightsRequest, sectionType, virtualRootIds, parentIsVisibleTreeNode: true))
                {
                    result[parent.Id] = true;
                }
            }

            return result;
        }

        /// <summary>
        /// ShouldBypassRightsCache decides from the access type whether DoNotUserCache is set on
        /// the rights check. The returned request holds the granted ids as a HashSet for
        /// constant-time lookups. Directory and ParentDirectory are left for the caller to set per
        /// item.
        /// </summary>
        private DocumentDirectoryRightsRequest GetDocumentDirectoryRightsRequest(User user,
            List<long> ids,
            AccessType accessType)
        {
            var hasRights = _accessRightsService.HasRights(new CheckRightsRequest
            {
                Ids = ids,
                User = user,
                EntityType = EntityTypes.Directory,
                Type = accessType,
                DoNotUserCache = ShouldBypassRightsCache(accessType)
            });
            
            return new DocumentDirectoryRightsRequest
            {
                User = user,
                Type = accessType,
                HasRights = hasRights.ToHashSet()
            };
        }

        /// <summary>
        /// A directory with no entry in hasChildren gets false. When overrideParentId is true,
        /// parentIdOverride replaces the stored parent even if it is null, which gives the node a
        /// null ParentId. Children stays null for nodes that have children and becomes an empty
        /// list for leaves.
        /// </summary>
        private static DocumentFolderTreeNodeDataModel MapTreeNode(
            DocumentDirectory directory,
            Dictionary<long, bool> hasChildren,
            long? parentIdOverride,
            bool overrideParentId)
        {
            hasChildren.TryGetValue(directory.Id, out var hasTreeChildren);
            var parentId = overrideParentId ? parentIdOverride : directory.ParentId;
            
            // Ids are formatted with the invariant culture, and SortTreeNodes parses them back
            // with the same culture for numeric ordering.
            return new DocumentFolderTreeNodeDataModel
            {
                Id = directory.Id.ToString(CultureInfo.InvariantCulture),
                ParentId = parentId?.ToString(CultureInfo.InvariantCulture),
                Name = directory.Name,
                HasChildren = hasTreeChildren,
                Children = hasTreeChildren ? null : new List<DocumentFolderTreeNodeDataModel>(0),
                Order = directory.Order
            };
        }

        /// <summary>
        /// Any non-zero sortOrder means descending; null means ascending. A sortField that doesn't
        /// parse as DocumentSortField, including null, falls back to Order and then Name. Numeric
        /// text that matches none of the listed cases also ends up in the default branch.
        /// </summary>
        private static IEnumerable<DocumentFolderTreeNodeDataModel> SortTreeNodes(
            List<DocumentFolderTreeNodeDataModel> nodes,
            string sortField,
            int? sortOrder)
        {
            if (!nodes.FastAny())
            {
                return nodes;
            }

            var descending = sortOrder is not null && sortOrder != 0;
            if (!Enum.TryParse(sortField, out DocumentSortField field))
            {
                return nodes.OrderBy(x => x.Order).ThenBy(x => x.Name);
            }

            switch (field)
            {
                case DocumentSortField.Name:
                    return descending
                        ? nodes.OrderByDescendingAlphaNumeric(x => x.Name)
                        : nodes.OrderByAlphaNumeric(x => x.Name);
                case DocumentSortField.Id:
                    // Ids are compared as numbers, not strings, so "9" sorts before "10".
                    return descending
                        ? nodes.OrderByDescending(x => long.Parse(x.Id, CultureInfo.InvariantCulture))
                        : nodes.OrderBy(x => long.Parse(x.Id, CultureInfo.InvariantCulture));
                default:
                    return nodes.OrderBy(x => x.Order).ThenBy(x => x.Name);
            }
        }

        /// <summary>
        /// Unlike SortTreeNodes, this method defaults to descending: only a sortOrder equal to 0
        /// gives ascending, and null sorts descending. Enum.Parse throws when orderField is null or
        /// names no DocumentSortField, so callers must pass a valid field.
        /// </summary>
        private IEnumerable<DocumentDirectoryDataModel> SortingFolders(IGrouping<long?, DocumentDirectoryDataModel> children, string? orderField, int? sortOrder)
        {
            IEnumerable<DocumentDirectoryDataModel>? result = null;

            var isDescending = true;

            if (sortOrder is not null && sortOrder == 0)
            {
                isDescending = false;
            }

            var sortField = (DocumentSortField)Enum.Parse(typeof(DocumentSortField), orderField!);

            switch (sortField)
            {
                case DocumentSortField.Author:
                    // The author sort gathers the distinct author ids and hands SortFoldersByFunc
                    // an accessor that looks up each folder's user in the loaded dictionary. A
                    // missing id makes the accessor return null.
                    var authorsIds= children.Where(x=>x.AuthorId.HasValue).Select(x => x.AuthorId!.Value).Distinct()
                        .ToList();
                    Func<DocumentDirectoryDataModel, Dictionary<long, User>, User?> authorFunc = (documentDirectoryDataModel, users) =>
                    {
                        users.TryGetValue(documentDirectoryDataModel.AuthorId ?? 0, out var author);
                        return author;
                    };
                    result = SortFoldersByFunc(authorsIds, isDescending, children, authorFunc);
                    break;
                // The owner sort mirrors the author sort, but keyed by OwnerId.
                case DocumentSortField.OwnerName:
                    var ownersIds= children.Where(x=>x.OwnerId.HasValue).Select(x => x.OwnerId!.Value).Distinct().ToList();
                    Func<DocumentDirectoryDataModel, Dictionary<long, User>, User?> ownerFunc = (documentDirectoryDataModel, users) =>
                    {
                        users.TryGetValue(documentDirectoryDataModel.OwnerId ?? 0, out var owner);
                        return owner;
                    };
                    result = SortFoldersByFunc(ownersIds, isDescending, children, ownerFunc);
                    break;
                // Both date fields sort by the same Timestamp value.
                case DocumentSortField.UpdateDate:
                case DocumentSortField.Created:
                    result = isDescending
                        ? children.OrderByDescending(x => x.Timestamp)
                        : children.OrderBy(x => x.Timestamp);
                    break;
                case DocumentSortField.Id:
                    result = isDescending
                        ? children.OrderByDescending(x => x.Id)
                        : children.OrderBy(x => x.Id);
                    break;
                case DocumentSortField.Name:
                    result = isDescending
                        ? children.OrderByDescendingAlphaNumeric(x => x.Name)
                        : children.OrderByAlphaNumeric(x => x.Name);
                    break;
                // The Type field sorts folders by their Size value.
                case DocumentSortField.Type:
                    result = isDescending
                        ? children.OrderByDescending(x => x.Size)
                        : children.OrderBy(x => x.Size);
                    break;
                // Fields with no case here keep the group's existing order.
                default:
                    result = children;
                    break;
            }

            return result;
        }
        #endregion
    }
}
