/*
 * Manages file groups: get, list by customer ids, create, update and delete, with each write
 * taking the acting user id.
 */
using Storage.Server.Services.FileGroups.Entities;
using System.Collections.Generic;

namespace Storage.Server.Services.FileGroups
{
    public interface IFileGroupsService
    {
        FileGroupDetails Get(long id);

        List<FileGroupDetails> GetList(List<int> customerIds);

        FileGroupDetails Create(FileGroupDetails group, long userId);

        FileGroupDetails Update(FileGroupDetails group, long userId);

        void Delete(long id, long userId);

        /// <summary>
        /// customerId may be null here.
        /// </summary>
        List<long> FilterAllowedGroupIds(List<long> groupIds, int? customerId);
    }
}
