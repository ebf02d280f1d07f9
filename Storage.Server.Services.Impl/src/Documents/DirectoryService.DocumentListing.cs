/*
 * Builds breadcrumb paths for directories and the queries used to list and count a directory's
 * documents. GetDirectoryPath loads the target, its ancestors from the hierarchy repository and
 * the user's root directories, and fetches access rights only for directories the user does not
 * own. It then passes everything to GetDocumentPaths, which links each directory to its readable
 * ancestors and can attach the trash root when the chain breaks. For listings, GetDocumentRequest
 * turns a DocumentDirectoryRequest into a DAL GetDocument query, and FillRequestFlags switches it
 * to type-based selection when the id is a root directory. GetDocumentsCount runs that same query
 * as a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using FileEntity = Storage.Server.Dal.Files.Entities.FileEntity;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DirectoryService : IDirectoryService, IDisposable
{
    /// <summary>
    /// Получает словарь url-ов аватаров владельцев и авторов документов.
    /// </summary>
    private Dictionary<long, string> GetAvatarUrls(List<DocumentInfo> documentInfos, User user)
    {
        // Собираем уникальные ID пользователей из документов
        List<long> userIds = documentInfos
            .Select(x => x.Map())
            .SelectMany(x => new[] { x.OwnerId, x.AuthorId })
            .Where(x => x.HasValue && x.Value > 0)
            .Select(x => x!.Value)
            .Distinct()
            .ToList();

        // With no positive owner or author ids, the avatar manager is not called at all.
        if (!userIds.FastAny())
        {
            return new Dictionary<long, string>(0);
        }

        // Для каждого пользователя создаем URL с токеном
        return _avatarManager.GetAvatarsInfo(userIds, AvatarType.User)
            .GroupBy(x => x.Id)
            .ToDictionary(
                x => x.Key,
                x => UrlsHelper.GetAvatarUrlToken(x.Key, user?.ApiContext?.Token)
            );
    }

    /// <summary>
    /// Получает URL аватара пользователя из словаря
    /// </summary>
    private static string? GetAvatarUrl(long? userId, Dictionary<long, string> avatarUrls)
    {
        // A document with no owner or author id gets no avatar URL.
        if (!userId.HasValue)
        {
            return null;
        }

        // Ids with no avatar, or ids dropped as non-positive, resolve to null rather than
        // throwing.
        return avatarUrls.TryGetValue(userId.Value, out var avatarUrl) ? avatarUrl : null;
    }

    /// <summary>
    /// For each requested id, returns a chain of parent-linked nodes that starts at the directory
    /// and climbs to its topmost readable ancestor. Ids not found in directories are left out. For
    /// a directory the user cannot read, the entry is the chain from its parent instead, and it is
    /// left out if there is no parent or the parent is private.
    /// </summary>
    private static Dictionary<long, DirectoryShortParent> GetDocumentPaths(
        List<long> directoryIds,
        Dictionary<long, DocumentDirectoryDataModel> directories,
        Dictionary<DirectoryType, DocumentDirectory> roots,
        User user,
        Dictionary<long, AccessRight> accessDirectoryRights)
    {
        Dictionary<long, DirectoryShortParent> paths = new(directoryIds.Count);
        foreach (long directoryId in directoryIds)
        {
            if (!directories.TryGetValue(directoryId, out DocumentDirectoryDataModel? directory))
            {
                continue;
            }

            DirectoryShortParent path = MapDocumentPath(directory);
            DirectoryShortParent current = path;
            DocumentDirectoryDataModel currentDirectory = directory;

            // The visited set stops the walk if parent links form a cycle, and it keeps the trash
            // root from being attached twice.
            HashSet<long> visitedDirectories = [directory.Id];
            while (currentDirectory.ParentId.HasValue)
            {
                long parentId = currentDirectory.ParentId.Value;
                // The walk climbs only while the parent is loaded and readable. The first missing
                // or unreadable ancestor ends it.
                if (directories.TryGetValue(parentId, out DocumentDirectoryDataModel? parentDirectory)
                    && CanReadDirectory(parentDirectory, user, accessDirectoryRights)
                    && visitedDirectories.Add(parentDirectory.Id))
                {
                    current.Parent = MapDocumentPath(parentDirectory);
                    current = current.Parent;
                    currentDirectory = parentDirectory;
                    continue;
                }

                // When the chain breaks at a directory the user neither owns nor holds as private,
                // the trash root becomes its parent. For example, in A → B with B unreadable and A
                // shared with the user, the result is A → Trash.
                if (currentDirectory.OwnerId != user.Id
                    && !currentDirectory.Type.HasFlag(DirectoryType.Private)
                    && roots.TryGetValue(DirectoryType.Trash, out DocumentDirectory? trashDirectory)
                    && visitedDirectories.Add(trashDirectory.Id))
                {
                    current.ParentId = trashDirectory.Id;
                    current.Parent = MapDocumentPath(trashDirectory.Map(user));
                }

                // Only one fallback is attempted, and the walk ends either way.
                break;
            }

            // This covers an unreadable directory with no ParentId, for which the loop never ran.
            // The trash fallback uses the same conditions as inside the loop.
            if (current.Parent is null && !CanReadDirectory(directory, user, accessDirectoryRights))
            {
                if (directory.OwnerId != user.Id
                    && !directory.Type.HasFlag(DirectoryType.Private)
                    && roots.TryGetValue(DirectoryType.Trash, out DocumentDirectory? trashRoot)
                    && visitedDirectories.Add(trashRoot.Id))
                {
                    current.ParentId = trashRoot.Id;
                    current.Parent = MapDocumentPath(trashRoot.Map(user));
                }
            }

            // A readable directory keeps the full chain, with itself as the head.
            if (CanReadDirectory(directory, user, accessDirectoryRights))
            {
                paths[directoryId] = path;
                continue;
            }

            // An unreadable directory is hidden by returning the chain from its parent. If that
            // parent is absent or private, nothing is returned.
            if (path.Parent is null || path.Parent.Type.HasFlag(DirectoryType.Private))
            {
                continue;
            }

            paths[directoryId] = path.Parent;
        }

        return paths;
    }

    /// <summary>
    /// With isTargetDirectoryIncluded set, the rights check is skipped and the node for the
    /// directory itself is returned. Otherwise access is required, and only its parent chain is
    /// returned, which is null for a directory with no visible parent.
    /// </summary>
    public DirectoryShortParent? GetDirectoryPath(long directoryId, User user, bool isTargetDirectoryIncluded = false)
    {
        ArgumentNullException.ThrowIfNull(user);
        // An unknown id yields null, not an exception.
        DocumentDirectory? target = _documentDirectoryRepository.GetByIds([directoryId]).FirstOrDefault();
        if (target is null)
        {
            return default;
        }

        if (!isTargetDirectoryIncluded && !HasRightsToDirectory(target.Id, user, AccessType.None))
        {
            throw new AccessDeniedException($"user {user.Id} does not have access right to directory");
        }

        // Roots are loaded so that the trash fallback in GetDocumentPaths can find the trash
        // directory.
        Dictionary<DirectoryType, DocumentDirectory> roots = GetRootDirectories(user, false);
        List<long> directoryIds = [directoryId];

        directoryIds.AddRange(_directoryHierarchyRepository.GetParents(directoryId));

        Dictionary<long, DocumentDirectoryDataModel> directories = GetDirectories(directoryIds);
        foreach (DocumentDirectory directory in roots.Values)
        {
            // TryAdd keeps the already loaded model when a root is also an ancestor of the target.
            directories.TryAdd(directory.Id, directory.Map(user));
        }

        // Rights are only queried for directories the user does not own, because owned directories
        // already pass CanReadDirectory on the owner check.
        List<long> accessRightsQueryDirectories = directories.Values
            .Where(x => x.OwnerId != user.Id)
            .Select(x => x.Id)
            .Distinct()
            .ToList();
        // This blocks synchronously on the async rights call. An empty list skips the call and
        // uses an empty map.
        Dictionary<long, AccessRight> accessDirectoryRights = accessRightsQueryDirectories.FastAny()
            ? _accessRightsService.GetRightsAsync(accessRightsQueryDirectories, user, EntityTypes.Directory).Result
            : [];

        // The target is missing from the result when it is unreadable and has no usable parent;
        // the method then returns null.
        if (!GetDocumentPaths(
                [directoryId],
                directories,
                roots,
                user,
                accessDirectoryRights).TryGetValue(directoryId, out DirectoryShortParent? directoryShortPath))
        {
            return default;
        }

        return isTargetDirectoryIncluded
            ? directoryShortPath
            : directoryShortPath.Parent;
    }

    /// <summary>
    /// The node is created without a Parent. GetDocumentPaths links the nodes afterwards.
    /// </summary>
    private static DirectoryShortParent MapDocumentPath(DocumentDirectoryDataModel directory)
    {
        return new DirectoryShortParent
        {
            Id = directory.Id,
            Name = directory.Name,
            ParentId = directory.ParentId,
            OwnerId = directory.OwnerId,
            AuthorId = directory.AuthorId,
            Type = directory.Type
        };
    }

    private static DirectoryShortParent MapDocumentPath(DocumentDirectory directory)
    {
        return new DirectoryShortParent
        {
            Id = directory.Id,
            Name = directory.Name,
            ParentId = directory.ParentId,
            OwnerId = directory.OwnerId,
            AuthorId = directory.AuthorId,
            Type = directory.Type
        };
    }

    /// <summary>
    /// The checks run in order. The owner or an admin of the directory's customer passes first.
    /// Then non-guest users of the same customer pass for Common or SpecialProject directories; a
    /// user with no roles also passes, because All is true on an empty set. Anyone else needs an
    /// explicit right entry for this directory whose type passes HasRights(AccessType.None).
    /// </summary>
    private static bool CanReadDirectory(
        DocumentDirectoryDataModel directory,
        User user,
        Dictionary<long, AccessRight> accessDirectoryRights)
    {
        if (user is null)
        {
            return false;
        }

        if (directory.OwnerId == user.Id || user.IsAdmin(directory.CustomerId))
        {
            return true;
        }

        if (directory.Type.HasFlag(DirectoryType.Common) && directory.CustomerId == user.CustomerId && user.Roles.All(x => x.Type != RoleType.Guest))
        {
            return true;
        }

        if (directory.Type.HasFlag(DirectoryType.SpecialProject) && directory.CustomerId == user.CustomerId && user.Roles.All(x => x.Type != RoleType.Guest))
        {
            return true;
        }

        return accessDirectoryRights.TryGetValue(directory.Id, out AccessRight access) && access.Type.HasRights(AccessType.None);
    }

    /// <summary>
    /// Duplicate file ids are collapsed so that the first entity wins. Every resulting model is
    /// assigned the given directory's id, whatever directory the entity came from.
    /// </summary>
    private static List<DocumentDataModel> MapDocumentDataModels(
        DocumentDirectory directory,
        IEnumerable<FileEntity> documentInfos)
    {
        ArgumentNullException.ThrowIfNull(directory, nameof(directory));
        ArgumentNullException.ThrowIfNull(documentInfos, nameof(documentInfos));

        // An input that is already an array is reused rather than copied, and other sequences are
        // enumerated only once.
        FileEntity[] directories = documentInfos as FileEntity[] ?? documentInfos.ToArray();
        Dictionary<long, DocumentDataModel> documents = new(directories.Length);
        foreach (FileEntity item in directories)
        {
            long documentId = item.Id;
            if (documents.ContainsKey(documentId))
            {
                continue;
            }

            DocumentDataModel dataModel = item.MapToDocument();
            dataModel.DirectoryId = directory.Id;
            documents.Add(documentId, dataModel);
        }

        return [.. documents.Values];
    }

    /// <summary>
    /// A request with no Id leaves DirectoryIds null. Otherwise the query starts with the single
    /// requested id.
    /// </summary>
    private Storage.Server.Dal.Files.Entities.GetDocument GetDocumentRequest(DocumentDirectoryRequest request)
    {
        GetDocument getDocumentRequest = new()
        {
            DirectoryIds = request.Id is null ? null : [request.Id.Value]
        };

        // Roots supplied on the request are reused, which saves reloading them.
        Dictionary<DirectoryType, DocumentDirectory> rootDirectories = request.Roots ?? GetRootDirectories(request.User, request.Recursive);
        if (request.Id is not null)
        {
            // Type flags apply only when the requested id is one of the user's root directories.
            // An ordinary directory id is queried by id alone.
            List<DocumentDirectory> documentDirectories = rootDirectories.Values.Where(x => x.Id == request.Id).ToList();
            FillRequestFlags(documentDirectories, getDocumentRequest);
        }

        getDocumentRequest.Current = request.Current;
        getDocumentRequest.Extension = request.Extension;
        getDocumentRequest.MimeType = request.MimeType;
        // Null offset and size stay null.
        getDocumentRequest.Offset = request.Offset is null ? null : request.Offset.Value;
        getDocumentRequest.Size = request.Size is null ? null : request.Size.Value;
        getDocumentRequest.User = request.User;
        getDocumentRequest.SortField = request.SortField;
        getDocumentRequest.SortOrder = request.SortOrder;
        return getDocumentRequest;
    }

    private static void FillRequestFlags(
        List<DocumentDirectory> directories,
        Dal.Files.Entities.GetDocument getDocumentRequest)
    {
        // Later checks overwrite DirectoryType, so when several flags match, the last matching
        // check wins; for example a directory flagged Trash and Project ends up as Project. Photo,
        // Shared (the documents shared with the user), PrivateEditing and InProject also clear
        // DirectoryIds so the query selects by type rather than by the requested id; the trash
        // keeps its id (no query selects documents by the Trash type, so without it the trash
        // listed every document of the user), as do the last five.
        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Photo)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Photo;
            getDocumentRequest.DirectoryIds = [];
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Shared)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Shared;
            getDocumentRequest.DirectoryIds = [];
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Trash)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Trash;
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.PrivateEditing)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.PrivateEditing;
            getDocumentRequest.DirectoryIds = [];
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.InProject)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.InProject;
            getDocumentRequest.DirectoryIds = [];
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Private)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Private;
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Common)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Common;
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.InProject)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.InProject;
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.SpecialProject)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.SpecialProject;
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.ProjectArchive)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.ProjectArchive;
        }
    }

    /// <summary>
    /// The query is built by GetDocumentRequest, so the count uses the same directory and type
    /// selection as a listing of the same request. This blocks on the async Count.
    /// </summary>
    private long GetDocumentsCount(DocumentDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Storage.Server.Dal.Files.Entities.GetDocument getDocumentRequest = GetDocumentRequest(request);
        return _documentRepository.Count(getDocumentRequest).Result;
    }
}
