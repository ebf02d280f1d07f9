/*
 * Keeps directory parent links by long id, with single and list overloads for reading children and
 * parents. Add takes all parent ids at once, and UpdateParents takes a list of ids and one
 * parentId.
 */
using System.Collections.Generic;

namespace Storage.Server.Dal.Files;

public interface IDirectoryHierarchyRepository
{
    List<long> GetChildren(List<long> ids);
    List<long> GetChildren(long id);
    void Add(long id, List<long> parentIds);
    void Remove(long id);
    List<long> GetParents(long id);
    List<long> GetParents(List<long> ids);
    void UpdateParents(List<long> ids, long parentId);
}
