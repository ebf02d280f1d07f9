/*
 * Builds listing models for documents and computes the document-count query for directory
 * requests. The public mapper loads each document's directory, that directory's ancestors and the
 * user's root directories into one dictionary. It fetches file and directory access rights in two
 * batched calls, builds a readable breadcrumb path for each directory and resolves owner and
 * author avatar URLs. It then merges these into one model per distinct document id. The count path
 * turns a directory request into a GetDocument filter, using the matching root directory's type
 * flags to choose the directory scope.
 */
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Extensions;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal;
using Storage.Server.Dal.Annotations;
using Storage.Server.Dal.Extensions;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.UserHiddenEntities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Сервис по работе с директориями
/// </summary>
public sealed partial class DirectoryService : IDirectoryService
{
    /// <summary>
    /// Returns one model per distinct document id, in first-seen input order, and null when the
    /// input list is null. With a null user no directories, rights or paths are loaded, so models
    /// carry only mapped fields, avatars and request-driven flags.
    /// </summary>
    public List<DocumentDataModel> MapDocumentDataModels(
        User? user,
        List<DocumentInfo>? documentInfos,
        GetDocument? getDocumentRequest)
    {
        if (documentInfos is null)
        {
            return null;
        }

        // Empty unless a user is given; both are filled by at most one batched rights call each,
        // further down.
        var accessFileRights = new Dictionary<long, AccessRight>(0);
        var accessDirectoryRights = new Dictionary<long, AccessRight>(0);

        var directoriesDictionary = new Dictionary<long, DocumentDirectoryDataModel>();
        var rootsDictionary = new Dictionary<DirectoryType, DocumentDirectory>();
        // Keyed by directory id: holds directories the user owns that contain documents owned by
        // someone else, so those documents get Content access without a file-level rights lookup.
        var documentIdsWithDirectmediaOrigin = new Dictionary<long, long>();

        if (user is not null)
        {
            var directoryIds = documentInfos
                .Select(x => x.DirectoryId)
                .Distinct()
                .ToList();

            directoriesDictionary = GetDirectories(directoryIds);

            // Ancestors are loaded so that GetDocumentPaths can walk up the chain without further
            // queries; TryAdd keeps entries already loaded.
            var directiryParrents = _directoryHierarchyRepository.GetParents(directoryIds);

            foreach (var item in GetDirectories(directiryParrents))
                directoriesDictionary.TryAdd(item.Key, item.Value);

            // Root directories are added under their own ids so that path building can reach them
            // like ordinary parents.
            rootsDictionary = GetRootDirectories(user);

            foreach (var item in rootsDictionary.Values)
                directoriesDictionary.TryAdd(item.Id, item.Map(user));

            var directoryIdsToPersonalCheck = new List<long>();
            List<long> fileIdsToCheck = new();

            foreach (var documentInfo in documentInfos)
            {
                // Falls back to a single-directory lookup when the batch load missed this
                // directory; a null result still marks the directory for a rights check, because
                // null never equals the user id.
                var document = directoriesDictionary.TryGetValue(
                    documentInfo.DirectoryId, out var directory) ?
                    directory :
                    GetDirectory(documentInfo.DirectoryId);

                if (document is not null)
                    directoriesDictionary.TryAdd(document.Id, document);


                if (document?.OwnerId != user.Id && !directoryIdsToPersonalCheck.Contains(documentInfo.DirectoryId))
                    directoryIdsToPersonalCheck.Add(documentInfo.DirectoryId);

                // Once a directory is recorded, later foreign documents in it skip both branches.
                // For example, two files by other users in directory 7 owned by the user: the
                // first records 7 and the second is not added to fileIdsToCheck.
                if (documentInfo.OwnerId != user.Id && !documentIdsWithDirectmediaOrigin.ContainsKey(documentInfo.DirectoryId))
                {
                    if (document?.OwnerId == user.Id)
                    {
                        documentIdsWithDirectmediaOrigin[document.Id] = document.Id;
                        continue;
                    }
                    else
                        fileIdsToCheck.Add(documentInfo.Id);
                }
            }

            // Every loaded directory not owned by the user is checked too, including ancestors and
            // roots, because CanReadDirectory consults these rights while building paths.
            foreach (var item in directoriesDictionary.Values)
            {
                if (item.OwnerId != user.Id && !directoryIdsToPersonalCheck.Contains(item.Id))
                    directoryIdsToPersonalCheck.Add(item.Id);
            }

            // Each rights call is skipped when its list is empty, so the dictionaries stay empty
            // rather than holding a service result.
            if (fileIdsToCheck.FastAny())
            {
                accessFileRights = _accessRightsService
                    .GetRightsAsync(fileIdsToCheck, user, EntityTypes.Image).Result;
            }

            if (directoryIdsToPersonalCheck.FastAny())
            {
                accessDirectoryRights = _accessRightsService
                    .GetRightsAsync(directoryIdsToPersonalCheck, user, EntityTypes.Directory).Result;
            }
        }

        // Paths are computed once per distinct directory and shared by all documents in it.
        var documentPaths = GetDocumentPaths(
            documentInfos
                .Select(x => x.DirectoryId)
                .Distinct()
                .ToList(),
            directoriesDictionary,
            rootsDictionary,
            user,
            accessDirectoryRights);

        var avatarUrls = GetAvatarUrls(documentInfos, user);

        var result = new Dictionary<long, DocumentDataModel>(documentInfos.Count);
        var resultList = new List<DocumentDataModel>(documentInfos.Count);

        foreach (var documentInfo in documentInfos)
        {
            var id = documentInfo.Id;

            // Duplicate ids in the input are dropped; the first occurrence wins.
            if (!result.ContainsKey(id))
            {
                var directoryId = documentInfo.DirectoryId;

                var document = documentInfo.Map();

                document.OwnerAvatar = GetAvatarUrl(document.OwnerId, avatarUrls);
                document.AuthorAvatar = GetAvatarUrl(document.AuthorId, avatarUrls);

                // Access is resolved in order: ownership gives Content, otherwise the explicit
                // file right, then Content for documents in a directory the user owns, then the
                // directory right if its enum value is greater. Each later step runs only while
                // the result is still below Content.
                if (document.OwnerId == user?.Id)
                    document.AccessType = AccessType.Content;
                else
                {
                    if (accessFileRights.TryGetValue(id, out var file))
                        document.AccessType = file.Type;
                }

                if (document.AccessType != AccessType.Content)
                {
                    if (documentIdsWithDirectmediaOrigin.ContainsKey(directoryId))
                        document.AccessType = AccessType.Content;
                }

                if (document.AccessType != AccessType.Content)
                {
                    if (accessDirectoryRights.TryGetValue(directoryId, out var directory))
                    {
                        var newAccessType = directory.Type;

                        if (newAccessType > document.AccessType)
                            document.AccessType = newAccessType;
                    }
                }

                if (documentPaths.TryGetValue(directoryId, out var path))
                    document.Path = path;

                // Directory entries are reset to None before mapping, so they never keep rights
                // inherited from the steps above.
                if (document.Type == DocumentType.Directory)
                    document.AccessType = AccessType.None;

                var accessTypes = new List<AccessType>();

                // MapAccessRightType returns the final access type and fills accessTypes; a
                // DummyVendor entry in that list turns the document into a Directory type.
                document.AccessType = document.AccessType.MapAccessRightType(accessTypes);

                if (accessTypes.Contains(AccessType.DummyVendor))
                    document.Type = DocumentType.Directory;

                document.AccessTypes = accessTypes;

                if (getDocumentRequest is { DirectoryType: DirectoryType.Shared })
                    document.IsShared = true;

                // Hidden listings make one hidden-entity lookup per document.
                if (getDocumentRequest is { DirectoryType: DirectoryType.Hidden })
                    document.IsHiddenByUser = _userHiddenEntitiesService.IsEntityHidden(document.Id, EntityTypes.Image, user);

                // IsShared is only ever set to true here; a Shared request or a document with
                // rights or shares marks it.
                if (documentInfo.HasRights || documentInfo.HasShared)
                    document.IsShared = true;

                result.Add(id, document);
                resultList.Add(document);
            }
        }

        return resultList;
    }

    /// <summary>
    /// Collects distinct positive owner and author ids and asks the avatar manager for small
    /// avatars. Only ids that come back get an entry, and the URL is built from the id and the
    /// caller's token rather than from the returned avatar data. GroupBy keeps one entry per id
    /// when the manager returns several.
    /// </summary>
    private Dictionary<long, string?> GetAvatarUrls(List<DocumentInfo> documentInfos, User? user)
    {
        var ownerIds = documentInfos.Select(x => x.Map())
            .SelectMany(x => new[] { x.OwnerId, x.AuthorId })
            .Where(x => x is not null && x.Value > 0)
            .Select(x => x.Value)
            .Distinct()
            .ToList();

        if (!ownerIds.FastAny())
            return new Dictionary<long, string?>(0);

        return _avatarManager.GetAvatarsInfo(ownerIds, AvatarType.Small)
            .GroupBy(x => x.Id)
            .ToDictionary(
                x => x.Key,
                x => UrlsHelper.GetAvatarUrlToken(x.Key, user?.ApiContext?.Token)
            );
    }

    /// <summary>
    /// Null ids and ids without an avatar entry both yield null.
    /// </summary>
    private static string? GetAvatarUrl(long? userId, Dictionary<long, string?> avatarUrls)
    {
        if (userId is null)
            return null;

        return !avatarUrls.TryGetValue(userId.Value, out var avatarUrl) ?
            null :
            avatarUrl;
    }

    /// <summary>
    /// Builds, per directory id, a linked chain of DirectoryShortParent nodes from the directory
    /// upward. The walk stops at a missing or unreadable parent, and the visited set stops it on a
    /// cycle. Directories absent from the dictionary get no entry.
    /// </summary>
    private static Dictionary<long, DirectoryShortParent?> GetDocumentPaths(
        List<long> directoryIds,
        Dictionary<long, DocumentDirectoryDataModel> directories,
        Dictionary<DirectoryType, DocumentDirectory> roots,
        User? user,
        Dictionary<long, AccessRight> accessDirectoryRights)
    {
        var directoryPaths = new Dictionary<long, DirectoryShortParent?>(directoryIds.Count);

        foreach (var directoryId in directoryIds)
        {
            if (directories.TryGetValue(directoryId, out var directory))
            {
                var result = MapDocumentPath(directory);

                var parent = result;
                var currentDirectory = directory;
                // Seeded with the start id so that a parent pointing back to it ends the walk.
                HashSet<long> visited = new HashSet<long> { directory.Id };

                while (currentDirectory.ParentId is not null)
                {
                    if (directories.TryGetValue(currentDirectory.ParentId.Value, out var parentDirectory))
                    {
                        if (CanReadDirectory(parentDirectory, user, accessDirectoryRights) && visited.Add(parentDirectory.Id))
                        {
                            parent.Parent = MapDocumentPath(parentDirectory);
                            parent = parent.Parent;

                            currentDirectory = parentDirectory;
                            continue;
                        }
                    }

                    //Переходим в корень, если у вышестоящей директории не получилось прочитать или размаппинит директорию
                    if (currentDirectory.OwnerId != user.Id &&
                        !currentDirectory.Type.HasFlag(DirectoryType.Directory) &&
                        roots.TryGetValue(DirectoryType.Hidden, out var rootDirectory))
                    {
                        if (!visited.Add(rootDirectory.Id))
                            break;

                        parent.ParentId = rootDirectory.Id;

                        parent.Parent = MapDocumentPath(rootDirectory.Map(user));
                    }

                    break;
                }

                // A readable directory gets its full chain. For an unreadable one, parent.Parent
                // is non-null only when the Hidden root was attached, because each ancestor step
                // moves parent to the newly created node. For example, unreadable directory 5
                // whose parent is not loaded gets just the Hidden root node as its path; without
                // that root it gets no entry.
                if (CanReadDirectory(directory, user, accessDirectoryRights))
                    directoryPaths[directoryId] = result;
                else
                {
                    if (parent.Parent is not null && !parent.Parent.Type.HasFlag(DirectoryType.Directory))
                    {
                        directoryPaths[directoryId] = parent.Parent;
                    }
                }
            }
        }

        return directoryPaths;
    }

    private static DirectoryShortParent MapDocumentPath(DocumentDirectoryDataModel directory)
    {
        return new DirectoryShortParent
        {
            Id = directory.Id,
            Name = directory.Name,
            ParentId = directory.ParentId,
            OwnerId = directory.OwnerId,
            AuthorId = directory.AuthorId,
            Type = directory.Type,
        };
    }

    /// <summary>
    /// Grants read for the owner, for a customer admin, for Film or Dictation directories in the
    /// user's own customer when the user has no Parent role, and otherwise only for a stored
    /// directory right whose type passes HasRights(AccessType.None). A user with no roles passes
    /// the role check, since All is true on an empty sequence.
    /// </summary>
    private static bool CanReadDirectory(
        DocumentDirectoryDataModel directory,
        User? user,
        Dictionary<long, AccessRight> accessDirectoryRights)
    {
        if (user is null)
            return false;

        if (directory.OwnerId == user.Id)
            return true;

        if (user.IsAdmin(directory.CustomerId))
            return true;

        if (directory.Type.HasFlag(DirectoryType.Film) &&
            directory.CustomerId == user.CustomerId)
        {
            if (user.Roles.All(x => x.Type is not RoleType.Parent))
                return true;
        }

        if (directory.Type.HasFlag(DirectoryType.Dictation) &&
            directory.CustomerId == user.CustomerId)
        {
            if (user.Roles.All(x => x.Type is not RoleType.Parent))
                return true;
        }

        return accessDirectoryRights.TryGetValue(
                directory.Id, out var accessRight) &&
            accessRight.Type.HasRights(AccessType.None);
    }

    /// <summary>
    /// Throws on a null directory or list; keeps the first model per id and stamps each with the
    /// given directory id.
    /// </summary>
    private static List<DocumentDataModel>? MapDocumentDataModels(
        DocumentDirectory directory,
        List<FileEntity>? documentInfos)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(documentInfos);

        var result = new Dictionary<long, DocumentDataModel>(documentInfos.Count);

        foreach (var documentInfo in documentInfos)
        {
            var id = documentInfo.Id;

            if (!result.ContainsKey(id))
            {
                var document = documentInfo.MapToDocument();

                document.DirectoryId = directory.Id;
                result.Add(id, document);
            }
        }

        return result.Values.ToList();
    }

    /// <summary>
    /// Translates a directory request into a repository filter: a given Id becomes a one-element
    /// DirectoryIds array, and Offset and Size are widened to long when present.
    /// </summary>
    private GetDocument? GetDocumentRequest(DocumentDirectoryRequest request)
    {
        var getDocumentRequest = new GetDocument
        {
            DirectoryIds = request.Id is not null ?
                new[] { request.Id.Value } : null
        };

        var rootDirectories = GetRootDirectories(request.User, request.Recursive);

        // Flags are applied only when the requested id is one of the user's root directories;
        // ordinary directory ids keep the plain id filter.
        if (request.Id is not null)
        {
            FillRequestFlags(
                rootDirectories.Values
                    .Where(x => request.Id == x.Id)
                    .ToList(),
                getDocumentRequest);
        }

        getDocumentRequest.Extension = request.Extension;
        getDocumentRequest.MimeType = request.MimeType;
        getDocumentRequest.Offset = request.Offset is not null ? 
            (long)request.Offset.Value : 
            null;
        getDocumentRequest.Size = request.Size is not null ? 
            (long)request.Size.Value :
            null;
        getDocumentRequest.User = request.User;
        getDocumentRequest.SortField = request.SortField;
        getDocumentRequest.SortOrder = request.SortOrder;

        return getDocumentRequest;
    }

    /// <summary>
    /// Checks the flags in a fixed order, so the last matching check sets DirectoryType. Content,
    /// Hidden, Cloud and Shared also clear DirectoryIds, so the query selects by type instead of by
    /// id. For example, a root flagged both Hidden and Film ends with type Film and an empty id
    /// list. An empty list leaves the request unchanged.
    /// </summary>
    private static void FillRequestFlags(
        List<DocumentDirectory> directories,
        GetDocument getDocumentRequest)
    {
        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Content)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Content;
            getDocumentRequest.DirectoryIds = Array.Empty<long>();
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Hidden)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Hidden;
            getDocumentRequest.DirectoryIds = Array.Empty<long>();
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Cloud)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Cloud;
            getDocumentRequest.DirectoryIds = Array.Empty<long>();
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Shared)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Shared;
            getDocumentRequest.DirectoryIds = Array.Empty<long>();
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Directory)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Directory;
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Film)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Film;
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Trash)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Trash;
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.Dictation)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.Dictation;
        }

        if (directories.Any(x => x.Type.HasFlag(DirectoryType.ArchiveItem)))
        {
            getDocumentRequest.DirectoryType = DirectoryType.ArchiveItem;
        }
    }

    /// <summary>
    /// Throws on a null request and counts with the same filter translation that a listing request
    /// goes through.
    /// </summary>
    public long GetDocumentsCount(DocumentDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var dbRequest = GetDocumentRequest(request);

        return _documentRepository.Count(dbRequest);
    }
}
