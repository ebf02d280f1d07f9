/*
 * Synchronous store for FileGroup records. Add and Update return the group, and Delete takes the
 * id and an optional updatedBy. Lists are read by int customer ids or by long group ids.
 */
using System.Collections.Generic;
using Storage.Server.Dal.FileGroups.Entities;

namespace Storage.Server.Dal.FileGroups;

public interface IFileGroupsRepository
{
    FileGroup Add(FileGroup group);
    FileGroup Update(FileGroup group);
    void Delete(long id, long? updatedBy);
    FileGroup Get(long id);
    IEnumerable<FileGroup> GetList(List<int> customerIds);
    IEnumerable<FileGroup> GetByIds(List<long> ids);
}
