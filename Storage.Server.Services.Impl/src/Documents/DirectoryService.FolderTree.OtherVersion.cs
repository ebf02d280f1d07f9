/*
 * Builds a lazily expandable folder tree for one section (Root, MyFiles or SharedToMe) of a user's
 * document storage, returning nested node models down to a capped depth. GetFolderTreeNodes picks
 * the section root, validates any requested parent, loads and filters its children, then hands
 * them to BuildFolderTreeNodes, which recurses one level at a time and batches child lookups per
 * level. For SharedToMe, a set of "virtual root" ids (the topmost shared directories the user can
 * read) is computed once per request and passed down every call so that section and access checks
 * can accept whole shared branches. An optional expand path forces the branch leading to one
 * directory to be opened beyond the normal depth.
 */
using System.Globalization;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DirectoryService : IDirectoryService
{
    public List<DocumentFolderTreeNodeDataModel> GetFolderTreeNodes(DocumentFolderTreeRequest request)
    {
        // Both the request and its user are dereferenced throughout the tree build, so they are
        // checked before any repository access.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.User);

        var requestedParentId = GetRequestedFolderTreeParentId(request);
        var depth = NormalizeFolderTreeDepth(request.Depth);
        var root = GetTreeRootDirectory(request.SectionType, request.User);
        if (root is null)
        {
            return [];
        }

        DocumentDirectory? requestedParent = null;
        HashSet<long>? virtualRootIds = null;
        List<DocumentDirectory> children = [];
        // With a parent id the tree starts below that directory; without one it starts at the
        // section's top level.
        if (requestedParentId.HasValue)
        {
            // For SharedToMe the virtual roots must be known before validation, because section
            // membership and the access fallback both depend on them.
            virtualRootIds = request.SectionType == DirectoryType.SharedToMe
                ? GetVirtualRootIds(request.User)
                : null;
            requestedParent = GetValidatedTreeParent(
                requestedParentId.Value,
                root,
                request.SectionType,
                request.User,
                virtualRootIds
            );
            // Children are loaded without a user filter here; visibility is decided afterwards by
            // FilterVisibleTreeDirectories.
            children = GetTreeChildren(requestedParent);
        }
        else
        {
            children = GetRootTreeChildren(root, request.SectionType, request.User);
        }

        // Only reached for SharedToMe without a parent; in that case the children already are the
        // virtual roots, so their ids are reused instead of querying the shared directories again.
        if (request.SectionType == DirectoryType.SharedToMe && virtualRootIds is null)
        {
            virtualRootIds = GetVirtualRootIds(request.User, children);
        }

        var visibleChildren = FilterVisibleTreeDirectories(
            children,
            request.SectionType,
            request.User,
            requestedParent,
            virtualRootIds
        ).ToList();

        // The expand path runs from a top-level child of this tree down to the target, so its
        // first id must be one of the visible children; otherwise the target lies in a hidden or
        // unrelated branch and the request is rejected.
        var expandPath = request.ExpandToId.HasValue
            ? GetTreeExpandPath(request.ExpandToId.Value, requestedParentId, root, request.SectionType, request.User, virtualRootIds)
            : [];
        if (expandPath.FastAny() && visibleChildren.All(x => x.Id != expandPath[0]))
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"Directory {request.ExpandToId.Value} is outside of requested folder tree scope");
        }

        // overrideParentId is true only for the top level of an unparented tree; nested levels
        // always pass false.
        return BuildFolderTreeNodes(
            visibleChildren,
            depth,
            expandPath,
            request.SectionType,
            request.User,
            virtualRootIds,
            request.SortField,
            request.SortOrder,
            null,
            overrideParentId: !requestedParentId.HasValue
        );
    }

    private static long? GetRequestedFolderTreeParentId(DocumentFolderTreeRequest request)
    {
        // Id takes precedence over ParentId when both are set.
        return request.Id ?? request.ParentId;
    }

    private static int NormalizeFolderTreeDepth(int? depth)
    {
        // Depth is clamped to 1..5: null, 0 or -3 give 1, 3 stays 3, and 9 becomes 5.
        return depth is null or <= 0
            ? 1
            : Math.Min(depth.Value, 5);
    }

    private List<DocumentFolderTreeNodeDataModel> BuildFolderTreeNodes(
        List<DocumentDirectory> directories,
        int depth,
        IReadOnlyList<long> expandPath,
        DirectoryType sectionType,
        User user,
        HashSet<long>? virtualRootIds,
        string? sortField,
        int? sortOrder,
        long? parentIdOverride,
        bool overrideParentId)
    {
        // Empty input ends the recursion and also avoids issuing empty repository queries.
        if (!directories.FastAny())
        {
            return [];
        }

        var hasChildren = GetTreeHasChildren(directories, sectionType, user, virtualRootIds);
        // Nodes are sorted before the expansion loops, so children are attached in the final
        // display order.
        var nodes = SortTreeNodes(
            directories.Select(x => MapTreeNode(x, hasChildren, parentIdOverride, overrideParentId)).ToList(),
            sortField,
            sortOrder
        ).ToList();
        var nodesById = directories.ToDictionary(x => x.Id);
        List<DocumentDirectory> dirsToFetchChildren = [];
        foreach (var node in nodes)
        {
            // Node ids are strings on the model, so they are parsed back to long to match
            // directory ids and the expand path.
            var nodeId = long.Parse(node.Id, CultureInfo.InvariantCulture);
            // A node on the expand path is opened only while the path still has a deeper entry.
            // Example: depth 1 and path [10, 20]: node 10 is opened and its child level gets path
            // [20]; there the count is 1, so node 20 appears but stays closed.
            var shouldExpandNode = expandPath.Count > 1 && nodeId == expandPath[0];
            var shouldFetchChildren = depth > 1 || shouldExpandNode;
            if (shouldFetchChildren && nodesById.TryGetValue(nodeId, out var childDir))
            {
                dirsToFetchChildren.Add(childDir);
            }
        }

        // One repository query fetches the visible children of every node that will be opened at
        // this level, instead of one query per node.
        var childrenByParent = GetVisibleTreeChildrenByParent(dirsToFetchChildren, sectionType, user, virtualRootIds);
        foreach (var node in nodes)
        {
            var nodeId = long.Parse(node.Id, CultureInfo.InvariantCulture);
            var shouldExpandNode = expandPath.Count > 1 && nodeId == expandPath[0];
            var shouldFetchChildren = depth > 1 || shouldExpandNode;
            if (!shouldFetchChildren)
            {
                // A closed node with children gets null so the client knows to load it later; a
                // closed leaf gets an empty list.
                node.Children = node.HasChildren ? null : [];
                continue;
            }

            childrenByParent.TryGetValue(nodeId, out var childDirectories);
            var nestedExpandPath = shouldExpandNode
                ? expandPath.Skip(1).ToList()
                : [];

            // Recursion lowers the depth each level; a depth of 1 or less still descends only
            // along the expand path.
            node.Children = BuildFolderTreeNodes(
                childDirectories ?? [],
                depth - 1,
                nestedExpandPath,
                sectionType,
                user,
                virtualRootIds,
                sortField,
                sortOrder,
                null,
                overrideParentId: false
            );
        }

        return nodes;
    }

    private Dictionary<long, List<DocumentDirectory>> GetVisibleTreeChildrenByParent(
        List<DocumentDirectory> parents,
        DirectoryType sectionType,
        User user,
        HashSet<long>? virtualRootIds)
    {
        // Returning early skips the query when no node at this level needs its children.
        if (!parents.FastAny())
        {
            return [];
        }

        var rawChildren = _documentDirectoryRepository.Get(new GetDocumentDirectory
        {
            Ids = parents.Select(x => x.Id).Distinct().ToArray(),
            OnlyChildren = true
        });
        // Children are grouped by their parent id so each requested parent can look up its own
        // list; children without a parent are dropped.
        var rawChildrenByParent = rawChildren
            .Where(x => x.ParentId.HasValue)
            .GroupBy(x => x.ParentId!.Value)
            .ToDictionary(x => x.Key, x => x.ToList());
        Dictionary<long, List<DocumentDirectory>> childrenByParent = new(parents.Count);
        // Every parent gets an entry, even an empty list, so later lookups find all requested
        // parents.
        foreach (var parent in parents)
        {
            rawChildrenByParent.TryGetValue(parent.Id, out var directories);
            childrenByParent[parent.Id] = FilterVisibleTreeDirectories(
                directories ?? [],
                sectionType,
                user,
                parent,
                virtualRootIds
            ).ToList();
        }

        return childrenByParent;
    }

    private List<long> GetTreeExpandPath(
        long expandToId,
        long? requestedParentId,
        DocumentDirectoryDataModel root,
        DirectoryType sectionType,
        User user,
        HashSet<long>? virtualRootIds)
    {
        // Validating the target first rejects missing, out-of-section or unreadable directories
        // before the path walk.
        var expandDirectory = GetValidatedTreeParent(
            expandToId,
            root,
            sectionType,
            user,
            virtualRootIds
        );
        // Expanding to the requested parent itself needs no path, since its children are already
        // the top level.
        if (requestedParentId.HasValue && requestedParentId.Value == expandToId)
        {
            return [];
        }

        // Ids are collected from the target upwards and reversed on return, so the result runs
        // from the top-level node down to the target.
        var expandPath = new List<long>();
        var current = expandDirectory;
        // The climb is capped at 256 levels; a longer chain or a chain that ends without reaching
        // a stop condition falls through to the error below.
        for (var level = 0;
             current is not null && level < 256;
             level++)
        {
            // The requested parent is excluded from the path because it is not itself a node of
            // the returned tree.
            if (requestedParentId.HasValue && current.Id == requestedParentId.Value)
            {
                expandPath.Reverse();
                return expandPath;
            }

            if (!requestedParentId.HasValue)
            {
                // Without a requested parent, a SharedToMe path ends at a virtual root, which is
                // included because it is a top-level node.
                if (sectionType == DirectoryType.SharedToMe && virtualRootIds!.Contains(current.Id))
                {
                    expandPath.Add(current.Id);
                    expandPath.Reverse();
                    return expandPath;
                }

                // In other sections the top-level nodes are the root's direct children, so the
                // child is included. Example: root 1, chain 1 -> 5 -> 9, target 9: 9 is added,
                // then 5 whose parent is 1 is added, giving [5, 9].
                if (sectionType != DirectoryType.SharedToMe && current.ParentId == root.Id)
                {
                    expandPath.Add(current.Id);
                    expandPath.Reverse();
                    return expandPath;
                }

                // Reaching the root itself (when the target is the root) ends the walk without
                // adding the root.
                if (sectionType != DirectoryType.SharedToMe && current.Id == root.Id)
                {
                    expandPath.Reverse();
                    return expandPath;
                }
            }

            expandPath.Add(current.Id);
            current = current.ParentId.HasValue
                ? GetLocalDir(current.ParentId.Value)
                : null;
        }

        throw new ApiException(ApiStatusCode.BadRequest, $"Directory {expandToId} is outside of requested folder tree scope");
    }

    private DocumentDirectoryDataModel? GetTreeRootDirectory(DirectoryType sectionType, User user)
    {
        // Only these three sections can produce a tree; any other section type is a bad request.
        return sectionType switch
        {
            DirectoryType.Root => GetDirectory(sectionType, user),
            DirectoryType.MyFiles => GetDirectory(sectionType, user),
            DirectoryType.SharedToMe => GetDirectory(sectionType, user),
            _ => throw new ApiException(ApiStatusCode.BadRequest, $"Unsupported folder tree section {sectionType}")
        };
    }

    private List<DocumentDirectory> GetRootTreeChildren(
        DocumentDirectoryDataModel root,
        DirectoryType sectionType,
        User user)
    {
        // SharedToMe has no stored parent of its top level, so its top-level entries are the
        // computed virtual roots.
        if (sectionType == DirectoryType.SharedToMe)
        {
            return GetVirtualRootTreeChildren(user);
        }

        // The user is set on this query only; child lookups elsewhere omit it and rely on the
        // visibility filters.
        return _documentDirectoryRepository.Get(new GetDocumentDirectory
        {
            Ids = [root.Id],
            OnlyChildren = true,
            User = user
        });
    }

    private DocumentDirectory GetValidatedTreeParent(
        long parentId,
        DocumentDirectoryDataModel root,
        DirectoryType sectionType,
        User user,
        HashSet<long>? virtualRootIds)
    {
        // Existence, section membership and read access are checked in that order, each with its
        // own error; only the access failure uses NotAcceptable.
        var directory = GetLocalDir(parentId);
        if (directory is null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"Directory not found {parentId}");
        }

        if (!IsTreeParentInSection(directory, root, sectionType, user, virtualRootIds))
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"Directory {parentId} does not belong to section {sectionType}");
        }

        // The directory's own parent is loaded so the rights check can take it into account.
        var requestedParent = directory.ParentId.HasValue
            ? GetLocalDir(directory.ParentId.Value)
            : null;
        if (!HasTreeNodeReadAccess(directory, requestedParent, sectionType, user, virtualRootIds))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have access rights to directory {parentId}");
        }

        return directory;
    }

    private List<DocumentDirectory> GetTreeChildren(DocumentDirectory parent)
    {
        return _documentDirectoryRepository.Get(new GetDocumentDirectory
        {
            Ids = [parent.Id],
            OnlyChildren = true
        });
    }

    private bool IsTreeParentInSection(
        DocumentDirectory parent,
        DocumentDirectoryDataModel root,
        DirectoryType sectionType,
        User user,
        HashSet<long>? virtualRootIds)
    {
        // Root requires the user to own the directory and for it to sit under the root; MyFiles
        // only needs the directory under the root; SharedToMe needs a directory the user does not
        // own inside a shared branch.
        return sectionType switch
        {
            DirectoryType.Root => parent.OwnerId == user.Id && IsDirectoryInRoot(parent.Id, root.Id),
            DirectoryType.MyFiles => IsDirectoryInRoot(parent.Id, root.Id),
            DirectoryType.SharedToMe => parent.OwnerId != user.Id
                && IsDirectoryInVirtualBranch(parent.Id, virtualRootIds),
            _ => false
        };
    }

    private bool IsDirectoryInRoot(long directoryId, long rootId)
    {
        if (directoryId == rootId)
        {
            return true;
        }

        // The hierarchy repository is asked first; the loop below walks stored parent links one by
        // one as a fallback, capped at 256 levels.
        if (_directoryHierarchyRepository.GetParents(directoryId).Contains(rootId))
        {
            return true;
        }

        var current = GetLocalDir(directoryId);
        for (var level = 0;
             current is not null && current.ParentId.HasValue && level < 256;
             level++)
        {
            if (current.ParentId.Value == rootId)
            {
                return true;
            }

            current = GetLocalDir(current.ParentId.Value);
        }

        return false;
    }

    private bool IsDirectoryInVirtualBranch(long directoryId, HashSet<long>? virtualRootIds)
    {
        // An empty or null set means there are no shared branches, so nothing can belong to one.
        if (!virtualRootIds.FastAny())
        {
            return false;
        }

        if (virtualRootIds!.Contains(directoryId))
        {
            return true;
        }

        // Like IsDirectoryInRoot, this tries the hierarchy repository's ancestors first and then
        // falls back to walking parent links up to 256 levels.
        if (_directoryHierarchyRepository.GetParents(directoryId).Any(virtualRootIds.Contains))
        {
            return true;
        }

        var current = GetLocalDir(directoryId);
        for (var level = 0;
             current is not null && current.ParentId.HasValue && level < 256;
             level++)
        {
            if (virtualRootIds.Contains(current.ParentId.Value))
            {
                return true;
            }

            current = GetLocalDir(current.ParentId.Value);
        }

        return false;
    }

    private List<DocumentDirectory> GetVirtualRootTreeChildren(User user)
    {
        var sharedRoots = GetSharedToMe(user, true);
        if (!sharedRoots.FastAny())
        {
            return [];
        }

        // The user's MyFiles directory is looked up so shared directories placed directly inside
        // it are not shown as separate roots.
        GetRootDirectories(user, false).TryGetValue(DirectoryType.MyFiles, out var myFilesDirectory);

        var virtualRoots = new List<DocumentDirectory>();
        foreach (var directory in sharedRoots.Values)
        {
            if (directory.Type == DocumentDirectoryType.UserRoot
                || directory.Type == DocumentDirectoryType.RootInternal)
            {
                continue;
            }

            // A shared directory whose parent is also shared is skipped, so only the topmost
            // shared directory of each branch becomes a virtual root.
            if (directory.ParentId.HasValue
                && (sharedRoots.ContainsKey(directory.ParentId.Value)
                    || directory.ParentId.Value == myFilesDirectory?.Id))
            {
                continue;
            }

            // Each virtual root must grant explicit read rights; its descendants may later pass
            // through the SharedToMe fallback in HasTreeNodeReadAccess.
            if (!HasRightsToDirectory(directory, user, AccessType.Read, null))
            {
                continue;
            }

            virtualRoots.Add(directory);
        }

        return virtualRoots;
    }

    /// <summary>
    /// Callers may pass a list they already computed to avoid loading the shared directories twice.
    /// </summary>
    private HashSet<long> GetVirtualRootIds(User user, List<DocumentDirectory>? virtualRoots = null)
    {
        virtualRoots ??= GetVirtualRootTreeChildren(user);
        return virtualRoots.Select(x => x.Id).ToHashSet();
    }

    /// <summary>
    /// Lazily yields only the directories that should appear as tree nodes; callers materialise the
    /// result with ToList.
    /// </summary>
    private IEnumerable<DocumentDirectory> FilterVisibleTreeDirectories(
        IEnumerable<DocumentDirectory> directories,
        DirectoryType sectionType,
        User user,
        DocumentDirectory? parentDirectory,
        HashSet<long>? virtualRootIds)
    {
        foreach (var directory in directories)
        {
            if (directory is null
                || directory.Type == DocumentDirectoryType.UserRoot
                || directory.Type == DocumentDirectoryType.RootInternal)
            {
                continue;
            }

            // Directories the user owns never appear in SharedToMe, even inside a shared branch.
            if (sectionType == DirectoryType.SharedToMe && directory.OwnerId == user.Id)
            {
                continue;
            }

            // The parent directory is handed to the rights check only when it is this directory's
            // direct parent.
            var parent = parentDirectory is not null && directory.ParentId == parentDirectory.Id
                ? parentDirectory
                : null;
            // Passing a parent marks the node as sitting under an already visible node, which lets
            // SharedToMe skip the branch walk.
            if (!IsTreeNodeAllowedInSection(directory, sectionType, user, virtualRootIds, parentDirectory is not null))
            {
                continue;
            }

            if (!HasTreeNodeReadAccess(directory, parent, sectionType, user, virtualRootIds, parentDirectory is not null))
            {
                continue;
            }

            yield return directory;
        }
    }

    private bool IsTreeNodeAllowedInSection(
        DocumentDirectory directory,
        DirectoryType sectionType,
        User user,
        HashSet<long>? virtualRootIds,
        bool parentIsVisibleTreeNode)
    {
        // MyFiles places no ownership rule on nodes; membership there comes from the parent
        // already validated or the root query.
        return sectionType switch
        {
            DirectoryType.Root => directory.OwnerId == user.Id,
            DirectoryType.MyFiles => true,
            DirectoryType.SharedToMe => parentIsVisibleTreeNode
                ? directory.OwnerId != user.Id
                : directory.OwnerId != user.Id && IsDirectoryInVirtualBranch(directory.Id, virtualRootIds),
            _ => false
        };
    }

    private bool HasTreeNodeReadAccess(
        DocumentDirectory directory,
        DocumentDirectory? parent,
        DirectoryType sectionType,
        User user,
        HashSet<long>? virtualRootIds,
        bool parentIsVisibleTreeNode = false)
    {
        // Explicit read rights are tried first; in SharedToMe a directory the user does not own is
        // also readable when it sits under a visible node or inside a shared branch.
        return HasRightsToDirectory(directory, user, AccessType.Read, parent) || (sectionType == DirectoryType.SharedToMe
            && directory.OwnerId != user.Id
            && (parentIsVisibleTreeNode || IsDirectoryInVirtualBranch(directory.Id, virtualRootIds)));
    }

    private Dictionary<long, bool> GetTreeHasChildren(
        List<DocumentDirectory> directories,
        DirectoryType sectionType,
        User user,
        HashSet<long>? virtualRootIds)
    {
        if (!directories.FastAny())
        {
            return [];
        }

        // One query loads the raw children of all listed directories, which then pass the same
        // section and access checks as real child nodes.
        var rawChildren = _documentDirectoryRepository.Get(new GetDocumentDirectory
        {
            Ids = directories.Select(x => x.Id).Distinct().ToArray(),
            OnlyChildren = true
        });
        var parentsById = directories.ToDictionary(x => x.Id);
        // Every directory starts as false, so leaves and directories whose children are all hidden
        // report no children.
        var result = directories.Select(x => x.Id).ToDictionary(x => x, _ => false);
        foreach (var child in rawChildren)
        {
            if (child.Type == DocumentDirectoryType.UserRoot
                || child.Type == DocumentDirectoryType.RootInternal)
            {
                continue;
            }

            // Children whose parent is not among the listed directories are ignored.
            if (!child.ParentId.HasValue || !parentsById.TryGetValue(child.ParentId.Value, out var parent))
            {
                continue;
            }

            if (!IsTreeNodeAllowedInSection(child, sectionType, user, virtualRootIds, parentIsVisibleTreeNode: true)
                || !HasTreeNodeReadAccess(child, parent, sectionType, user, virtualRootIds, parentIsVisibleTreeNode: true))
            {
                continue;
            }

            // One visible child is enough to mark its parent as having children.
            result[parent.Id] = true;
        }

        return result;
    }
}
