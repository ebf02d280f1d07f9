/*
 * Declares directory operations over a tree of DocumentDirectory entities. These cover lookup by
 * id, name, type or parent, rights checks against a User or LinkItem, copy, move, archive, restore
 * and rename, hierarchy upkeep, search scoping and paged document listings. Many members come as
 * overloads that accept either a directory id or an already loaded DocumentDirectory. The members
 * that copy, duplicate or archive directories return a long.
 */
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.Documents;

public interface IDirectoryService
{
    HashSet<long> GetUserIdsWithPermission(User user, string permissionCode);
    long[] GetSearchExcludedRootIds(User user, long[] excludedRootIds);

    AdminSearchScope GetAdminSearchScope(User user);
    void CheckCanCopyOrMove(List<DocumentDirectory> directories);
    DocumentDirectory GetExists(long? parentId, string name, long? ownerId = null);
    DocumentDirectory GetChildByName(long parentId, string name);
    DocumentDirectory GetFolderByType(User user, DirectoryType directoryType);
    void RecursiveRestore(DocumentDirectory root, List<long> parentIds);
    void SetHasShare(List<long> ids, bool hasShare);
    /// <summary>
    /// Unlike CopyDirectory, this takes a raw userId plus an optional User that defaults to null.
    /// Both take the same ids, target directory id and CopyRules, and both return a long.
    /// </summary>
    long CopyDirWithoutCheckRights(List<long> ids, long toDirectoryId, long userId, CopyRules conflictRule,
        User user = null);
    bool IsChild(long directoryId, long childId);
    List<DocumentDataModel> MapDocumentDataModels(MapDocumentRequest request);

    DocumentDirectory GetLocalDir(long directoryId);

    /// <summary>
    /// The two overloads yield an AccessType, one from a directory id and the other from a loaded
    /// DocumentDirectory.
    /// </summary>
    AccessType GetRightsToDirectory(long id, User user);

    AccessType GetRightsToDirectory(DocumentDirectory directory, User user);
    List<DocumentDirectory> GetHierarchy(long directoryId);

    List<DocumentInfo> GetDocumentsOnly(DocumentDirectoryRequest request);

    bool HasRightToDirectory(LinkItem contextLink, long id, AccessType accessType);

    DocumentDirectoryDataModel GetDirectory(long id);

    /// <summary>
    /// The synchronous and Task-based forms share the same request type and PagingResult result.
    /// </summary>
    PagingResult<DocumentDataModel> GetDocuments(DocumentDirectoryRequest request);
    Task<PagingResult<DocumentDataModel>> GetDocumentsAsync(DocumentDirectoryRequest request);
    DocumentDirectoryDataModel RenameDirectory(long id, string name, User user);

    void CopyPattern(User user);

    DocumentDirectory GetTrashDocumentDirectory(User user);

    List<DocumentDirectoryDataModel> SearchDirectory(DocumentDirectoryRequest request);
    /// <summary>
    /// The myDocumentsOwnerAvailability map, from long to bool, is the same parameter type that the
    /// second GetAvailableDirectoryIds overload accepts.
    /// </summary>
    DocumentSearchScope ResolveSearchScope(User user, long? directoryId,
        DocumentDirectorySearchScope searchScope, ICollection<DirectoryType> customScopes,
        IDictionary<long, bool> myDocumentsOwnerAvailability);

    Dictionary<long, bool> GetExternalLinksSettings(List<long> directoryIds, User currentUser);

    List<DocumentDirectoryDataModel> GetDirectoryTree(DocumentDirectoryRequest request);
    List<DocumentFolderTreeNodeDataModel> GetFolderTreeNodes(
        DocumentFolderTreeRequest request);
    List<DocumentDirectoryDataModel> GetDirectoryTreeByName(DocumentDirectoryRequest request);
    DocumentDirectory UnDeleteDirectory(User user, long directoryId);

    /// <summary>
    /// The result is a Dictionary keyed by DirectoryType, so it holds at most one DocumentDirectory
    /// per type.
    /// </summary>
    Dictionary<DirectoryType, DocumentDirectory> GetRootDirectories(User user, bool isRecursive);

    void ResetRootDirectoriesCache(List<long> userIds);
    void AddHierarchy(long? parentId, long directoryId);

    void RebuildSubtreeHierarchy(long directoryId);

    void MarkDirectoryAsRead(long id, User user, DateTime readDate);

    DocumentDirectory AddDirectory(DocumentDirectoryDto directoryDto);
    /// <summary>
    /// This overload adds a nullable CopyRules and reports through the out flag isCreated. The
    /// first overload passes no conflict rule and exposes no such flag.
    /// </summary>
    DocumentDirectory AddDirectory(DocumentDirectoryDto directoryDto, CopyRules? conflictRule, out bool isCreated);

    string GetCopyName(long parentId, string name);

    DocumentDirectory UpdateDirectory(DocumentDirectoryDto directoryDto);
    DocumentDirectoryDataModel GetDirectory(DirectoryType type, User user);

    /// <summary>
    /// The id overload returns a DocumentDirectory, while the entity overload returns nothing. The
    /// entity overload also takes an optional parentDirectory that defaults to null, as the first
    /// HasRightsToDirectory overload does.
    /// </summary>
    DocumentDirectory CheckRightsToDirectory(long directoryId, User user, AccessType accessType);
    void CheckRightsToDirectory(DocumentDirectory directory, User user, AccessType accessType,
        DocumentDirectory parentDirectory = null);

    bool HasRightsToDirectory(DocumentDirectory directory, User user, AccessType type,
        DocumentDirectory parentDirectory = null);
    /// <summary>
    /// The bool forms take an entity, a DocumentDirectoryRightsRequest or an id. The list forms
    /// return a list of the same element type as their input: ids come back as List&lt;long&gt; and
    /// entities as List&lt;DocumentDirectory&gt;.
    /// </summary>
    bool HasRightsToDirectory(DocumentDirectoryRightsRequest request);

    bool HasRightsToDirectory(long directoryId, User user, AccessType type);

    List<long> HasRightsToDirectories(List<long> directoryIds, User user, AccessType type);

    List<DocumentDirectory> HasRightsToDirectory(List<DocumentDirectory> directories, User user, AccessType type);
    /// <summary>
    /// The return type is a HashSet, so duplicate ids collapse to one entry, and the second
    /// overload adds the owner-availability map.
    /// </summary>
    HashSet<long> GetAvailableDirectoryIds(IEnumerable<long> directoryIds);
    HashSet<long> GetAvailableDirectoryIds(IEnumerable<long> directoryIds, IDictionary<long, bool> myDocumentsOwnerAvailability);
    long[] GetUnavailableDirectoryRootIds();
    long CopyDirectory(List<long> ids, long toDirectoryId, User user, CopyRules conflictRule);
    long DuplicateDirectory(long id, User user);
    long ArchiveDirectory(ArchiveDirectoryRequest request);

    /// <summary>
    /// Besides the source id and the destination directory id, this takes separate lists of
    /// document ids and subdirectory ids.
    /// </summary>
    long CreateArchiveDirectory(long id, User user, long destDirId, List<long> documentIds,
        List<long> subDirectoryIds);

    DocumentDirectory Save(DocumentDirectory directory);
    DocumentDirectory ChangeParent(DocumentDirectory directory, long parentId);

    bool MoveDirectoryToOwner(long id, User user, string name, long parentId, User owner);

    DocumentDirectoryDataModel GetCommonTypeDirectory(long customerId);

    DocumentDirectory GetRoot(long id);

    DocumentDirectory GetDirectoryHasRights(long directoryId, User user, AccessType type);

    /// <summary>
    /// When omitted, isTargetDirectoryIncluded is false.
    /// </summary>
    DirectoryShortParent GetDirectoryPath(long directoryId, User user,
        bool isTargetDirectoryIncluded = false);
}
