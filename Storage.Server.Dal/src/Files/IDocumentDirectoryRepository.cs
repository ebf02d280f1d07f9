/*
 * Declares synchronous data access for document directories. It reads directories by id, type,
 * owner, customer, name or request and walks up and down the hierarchy. It writes size, sharing,
 * ownership, timestamps and rights marks, and copies and deletes directories. Hierarchy reads come
 * back in several shapes: short parent rows, ancestor ids, descendant links, or roots keyed by id.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IDocumentDirectoryRepository
{
    List<DirectoryShortParent> GetChildren(List<long> ids);
    List<DocumentDirectory> Update(List<DocumentDirectory> items);
    void ChangeCustomer(int customerId, long userId);
    void UpdateShare(List<long> ids, bool hasShare);
    /// <summary>
    /// GetDoubles returns ids only. GetCopyName returns a string for a name under parentId.
    /// </summary>
    List<long> GetDoubles();
    string GetCopyName(long parentId, string name);
    List<long> GetSharedByMe(User user);
    List<long> GetSharedToMe(User user);
    List<DocumentDirectory> GetByIds(List<long> ids);
    List<DocumentDirectory> Get(DirectoryType directoryType);
    DocumentDirectory GetOrganizationDirectory(long customerId, DirectoryType directoryType);
    DocumentDirectory GetUserDirectory(long userId, DirectoryType directoryType);
    List<DocumentDirectory> GetUserDirectoriesByCustomer(long customerId, DirectoryType directoryType);
    List<DocumentDirectory> Get(string name, long userId);
    List<DirectoryShortParent> GetParents(List<long> ids);
    /// <summary>
    /// GetAllParents returns ancestor ids for one directory. HasParentOfType checks a directory
    /// against a set of types, and GetAllDescendants returns DirectoryParentLink rows.
    /// </summary>
    ICollection<long> GetAllParents(long id);
    bool HasParentOfType(long id, ICollection<DirectoryType> types);
    List<DirectoryParentLink> GetAllDescendants(long id);
    List<DocumentDirectory> Save(List<DocumentDirectory> items);
    List<DocumentDirectory> GetAllRoots();
    /// <summary>
    /// GetAllNullSize pages with count and afterId. Passing the last returned id as afterId fetches
    /// the next batch of up to count ids.
    /// </summary>
    List<long> GetAllNullSize(int count, long afterId);
    List<DocumentDirectory> GetDirectories(GetDocumentDirectory request);
    void UpdateTimestamp(long id);
    List<DirectoryOldestItem> GetOldestItemDates(ICollection<long> directoryIds);
    List<long> GetExpiredChildIds(long parentId, DateTime expirationDate);
    bool IsExists(long parentId, string name);
    /// <summary>
    /// GetExists accepts a null parentId and an optional ownerId, while IsExists and GetChildByName
    /// require a parentId.
    /// </summary>
    DocumentDirectory GetExists(long? parentId, string name, long? ownerId = null);
    DocumentDirectory GetChildByName(long parentId, string name);
    List<DocumentDirectory> Copy(long ownerId, int customerId);
    void Delete(long id, long ownerId);
    List<DocumentDirectory> Search(GetDocumentDirectory request);
    void MarkAsRead(long id, User user, DateTime readDate);
    void MarkAsHasRights(List<long> ids);
    void UnMarkAsHasRights(List<long> ids);
    /// <summary>
    /// ChangeOwner has two forms: a batch form with an optional new parentId, and a form that takes
    /// a whole DocumentDirectory.
    /// </summary>
    void ChangeOwner(List<long> ids, long ownerId, long? parentId);
    void ChangeOwner(DocumentDirectory directory);
    void ChangeSize(long id, long size);
    /// <summary>
    /// GetDuplicationSize reads one long and ChangeSize writes a given size. RecalcSize returns a
    /// DirectorySizeRecalcResult.
    /// </summary>
    long GetDuplicationSize(long id);
    DirectorySizeRecalcResult RecalcSize(long id);
    DocumentDirectory GetRoot(long id);
    Dictionary<long, DocumentDirectory> GetRoots(ICollection<long> ids);
}
