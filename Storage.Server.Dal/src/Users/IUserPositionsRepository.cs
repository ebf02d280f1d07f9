/*
 * Declares storage for user position items: read per user, per set of users or all at once, saved
 * and deleted in bulk, updated singly, with one manager id set for many users.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Core.Entites;

namespace Storage.Server.Dal.Users;

public interface IUserPositionsRepository
{
    IEnumerable<UserPositionItem> GetByUser(long userId);

    IEnumerable<UserPositionItem> GetByUser(ICollection<long> userIds);

    ICollection<UserPositionItem> Save(ICollection<UserPositionItem> positions);

    void Delete(ICollection<long> ids);

    IEnumerable<UserPositionItem> AllPositions();

    UserPositionItem Update(UserPositionItem position);

    void UpdateManager(ICollection<long> userIds, long managerId);
}
